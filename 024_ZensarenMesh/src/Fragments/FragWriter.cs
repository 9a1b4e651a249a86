/*
 * Turns a mesh scene into one binary Fragments model, built with a FlatBuilder and compressed with
 * zlib unless raw bytes are asked for. Build gives each leaf element an item with a running local
 * id, then does the same for each assembly, each group and the building, site and project. Each
 * item's attributes and relations are kept as JSON text strings, and a context adds shared type,
 * property, property-set and material items. As elements are visited, the nested Geometry collects
 * element centres, deduplicated shells and colours, and the samples that tie these together. The
 * builder then writes the geometry tables, the per-item attributes and relations, the id and GUID
 * lists, the metadata and a spatial tree, and finishes with the root table.
 */
using Zensaren.Ifc;
using Zensaren.Mesh.Fragments;
using static Zensaren.Mesh.Fragments.FragSchema;
using Zensaren.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zensaren.Mesh.Fragments;

/// <summary>Writes a scene as a Fragments model: one geometry item per mesh element, placed in a project, site, building and storey tree, and with a context also its types, property sets and materials.</summary>
public static class FragWriter
{
	/// <summary>Builds the model and compresses it with zlib; with <paramref name="raw"/> it comes back uncompressed.</summary>
	public static byte[] Write(MeshScene scene, bool raw = false, string? modelGuid = null, FragContext? context = null)
	{
		// Build does all the work; compression only wraps its bytes.
		var built = Build(scene, modelGuid, context);
		if (raw) return built;
		var output = new MemoryStream();
		// The zlib stream is disposed before ToArray so its last block is flushed, and leaveOpen
		// keeps the MemoryStream readable afterwards.
		using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(built);
		return output.ToArray();
	}

	/// <summary>Attributes and relations are stored as JSON text, one array per entry.</summary>
	static readonly JsonSerializerOptions JsonText = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	/// <summary>
	/// Wraps its arguments in one JSON array, e.g. Json("Name", "Wall 1", "IFCLABEL") gives
	/// ["Name","Wall 1","IFCLABEL"]; the relaxed encoder leaves characters such as accented letters
	/// unescaped.
	/// </summary>
	static string Json(params JsonNode?[] values) => new JsonArray(values).ToJsonString(JsonText);

	/// <summary>
	/// Returns the uncompressed model bytes. Items are numbered in the order their ids are
	/// allocated, and geometry ids continue the same counter after the last item.
	/// </summary>
	public static byte[] Build(MeshScene scene, string? modelGuid = null, FragContext? context = null)
	{
		var geometry = new Geometry();

		// Ids count up from 1; an element's item sits in the list at its id less one.
		uint next = 1;
		uint Allocate()
		{
			return next++;
		}
		// Both maps key by reference, so two distinct elements that compare equal still get
		// separate items.
		var elementIds = new Dictionary<MeshElement, uint>(ReferenceEqualityComparer.Instance);
		var items = new List<Item>();
		var elementData = new Dictionary<MeshElement, FragElementData>(ReferenceEqualityComparer.Instance);
		// Asks the context about each element at most once and caches whatever comes back; without
		// a context the result is null.
		FragElementData? Data(MeshElement e) => context is null ? null : elementData.TryGetValue(e, out var d) ? d : elementData[e] = context.Element(e.GlobalId);

		List<string> Attributes(MeshElement e)
		{
			// Name comes first, ObjectType follows only when the element has a type, and any
			// context attributes come after. Values are deep-cloned because a JsonNode that
			// already has a parent can't be put in a new array.
			var attributes = new List<string> { Json("Name", e.Name, "IFCLABEL") };
			if (e.Type is not null) attributes.Add(Json("ObjectType", e.Type, "IFCLABEL"));
			foreach (var attribute in Data(e)?.Attributes ?? []) attributes.Add(Json(attribute.Name, attribute.Value?.DeepClone(), attribute.Type));
			return attributes;
		}

		foreach (var group in scene.Groups)
		foreach (var element in group.Elements.SelectMany(x => x.Flatten()))
		{
			// Assemblies get their items only in the next pass, so leaf elements have ids before
			// any parent refers to them.
			if (element.IsAssembly) continue;
			// Each call adds one centre, so the centre at index i belongs to the element whose
			// local id is i + 1.
			geometry.Add(element, scene.Materials);
			// Guid22 drops a GlobalId that is not 22 characters long, which leaves the item with
			// no GUID.
			var item = new Item(Allocate(), element.IfcClass.ToUpperInvariant(), Guid22(element.GlobalId), Attributes(element), []);
			elementIds[element] = item.LocalId;
			items.Add(item);
		}

		// Second pass, so that a child can name its parent whichever comes first in the scene.
		foreach (var group in scene.Groups)
		foreach (var assembly in group.Elements.SelectMany(x => x.Flatten()).Where(x => x.IsAssembly))
		{
			var item = new Item(Allocate(), assembly.IfcClass.ToUpperInvariant(), Guid22(assembly.GlobalId), Attributes(assembly), []);
			elementIds[assembly] = item.LocalId;
			items.Add(item);
			// Children are looked up by id, so each child must already have an item, either from
			// the first pass or as an assembly met earlier in this pass. The links go both ways:
			// the assembly lists its children, and each child names the assembly in a Decomposes
			// entry.
			item.Relations.Add(Json(["IsDecomposedBy", .. assembly.Children.Select(c => (JsonNode?)(long)elementIds[c])]));
			// Finding an item by its id less one works for element and assembly items because each
			// is appended right after its id is allocated.
			foreach (var child in assembly.Children) items[(int)elementIds[child] - 1].Relations.Add(Json("Decomposes", (long)item.LocalId));
		}

		var groupItems = new List<(MeshGroup Group, Item Item)>();
		foreach (var group in scene.Groups)
		{
			var attributes = new List<string> { Json("Name", group.Name, "IFCLABEL") };
			// Only storeys carry an Elevation attribute.
			if (group.IfcClass == "IfcBuildingStorey") attributes.Add(Json("Elevation", group.Elevation, "IFCLENGTHMEASURE"));
			var item = new Item(Allocate(), group.IfcClass.ToUpperInvariant(), Guid22(group.GlobalId), attributes, []);
			groupItems.Add((group, item));
			items.Add(item);
		}
		// With a context, building, site and project carry that model's own GlobalIds.
		var building = new Item(Allocate(), "IFCBUILDING", Guid22(context?.BuildingGuid ?? ""), [Json("Name", scene.Building, "IFCLABEL")], []);
		var siteGroup = groupItems.FirstOrDefault(x => x.Group.IfcClass == "IfcSite");
		// A scene group of class IfcSite serves as the site; a site item named Site is made only
		// when there is no such group.
		var site = siteGroup.Item ?? new Item(Allocate(), "IFCSITE", Guid22(context?.SiteGuid ?? ""), [Json("Name", "Site", "IFCLABEL")], []);
		var project = new Item(Allocate(), "IFCPROJECT", Guid22(context?.ProjectGuid ?? ""), [Json("Name", scene.Project, "IFCLABEL")], []);

		if (siteGroup.Item is null) items.Add(site);
		items.Add(building);
		items.Add(project);

		foreach (var (group, item) in groupItems)
		{
			// Each element that the group's Flatten yields is listed by the group and gets a
			// ContainedInStructure relation back to it.
			var groupElements = group.Elements.SelectMany(el => el.Flatten()).ToList();
			item.Relations.Add(Json(["ContainsElements", .. groupElements.Select(el => (JsonNode?)(long)elementIds[el])]));
			foreach (var el in groupElements) items[(int)elementIds[el] - 1].Relations.Add(Json("ContainedInStructure", (long)item.LocalId));
			// Storeys hang under the building; groups of other classes get no Decomposes relation
			// here.
			if (group.IfcClass == "IfcBuildingStorey") item.Relations.Add(Json("Decomposes", (long)building.LocalId));
		}
		// The building lists every storey. Site, building and project then link to each other both
		// ways, forming the chain project, site, building.
		var storeys = groupItems.Where(x => x.Group.IfcClass == "IfcBuildingStorey").Select(x => (JsonNode?)(long)x.Item.LocalId).ToArray();
		if (storeys.Length > 0) building.Relations.Add(Json(["IsDecomposedBy", .. storeys]));
		building.Relations.Add(Json("Decomposes", (long)site.LocalId));
		site.Relations.Add(Json("IsDecomposedBy", (long)building.LocalId));
		site.Relations.Add(Json("Decomposes", (long)project.LocalId));
		project.Relations.Add(Json("IsDecomposedBy", (long)site.LocalId));

		// With a context: types, property sets and materials, each item shared by every element that names it.
		if (context is not null)
		{
			var psets = new Dictionary<string, Item>(StringComparer.Ordinal);
			var types = new Dictionary<string, Item>();
			var typeElements = new Dictionary<Item, List<JsonNode?>>(ReferenceEqualityComparer.Instance);
			var materialItems = new Dictionary<string, Item>(StringComparer.Ordinal);
			var materialElements = new Dictionary<Item, List<JsonNode?>>(ReferenceEqualityComparer.Instance);
			// Going in element id order makes the shared items' ids, and the element lists kept
			// for them, follow that order rather than the dictionary's order.
			foreach (var (element, localId) in elementIds.OrderBy(kv => kv.Value))
			{
				var data = Data(element);
				if (data is null) continue;
				var item = items[(int)localId - 1];
				var definitions = new List<JsonNode?>();
				// Types are keyed by tag, and the first element that names a tag fixes the type's
				// class, e.g. an IfcWall element makes IFCWALLTYPE.
				if (data.Type is { } type)
				{
					var (tag, name) = type;
					if (!types.TryGetValue(tag, out var typeItem))
					{
						types[tag] = typeItem = new(Allocate(), element.IfcClass.ToUpperInvariant() + "TYPE", Guid22(tag), [Json("Name", name, "IFCLABEL"), Json("Tag", tag, "IFCLABEL")], []);
						items.Add(typeItem);
						typeElements[typeItem] = [];
					}
					definitions.Add((long)typeItem.LocalId);
					typeElements[typeItem].Add((long)localId);
				}
				foreach (var set in data.Sets)
				{
					var setProperties = new List<JsonNode?>();
					foreach (var property in set.Items)
					{
						// Quantity names are typed IFCLABEL, and property names IFCIDENTIFIER.
						var attributes = new List<string> { Json("Name", property.Name, set.Quantities ? "IFCLABEL" : "IFCIDENTIFIER") };
						if (property.Description is not null) attributes.Add(Json("Description", property.Description, "IFCTEXT"));
						attributes.Add(Json(property.Value.Name, property.Value.Value?.DeepClone(), property.Value.Type));
						// The key joins the category and every attribute string with newlines, so
						// two properties share one item only when category, name, description,
						// value and value type all match.
						var key = property.Category + "\n" + string.Join("\n", attributes);
						if (!psets.TryGetValue(key, out var propertyItem))
						{
							psets[key] = propertyItem = new(Allocate(), property.Category, null, attributes, []);
							items.Add(propertyItem);
						}
						setProperties.Add((long)propertyItem.LocalId);
					}
					var setCategory = set.Quantities ? "IFCELEMENTQUANTITY" : "IFCPROPERTYSET";
					var setAttributes = new List<string> { Json("Name", set.Name, "IFCLABEL") };
					if (set.Description is not null) setAttributes.Add(Json("Description", set.Description, "IFCTEXT"));
					// Unlike their properties, property sets are not shared: each element gets its
					// own set item, which points back at it with DefinesOccurrence.
					var propertySet = new Item(Allocate(), setCategory, null, setAttributes, []);
					propertySet.Relations.Add(Json([set.Quantities ? "Quantities" : "HasProperties", .. setProperties]));
					propertySet.Relations.Add(Json("DefinesOccurrence", (long)localId));
					items.Add(propertySet);
					definitions.Add((long)propertySet.LocalId);
				}
				// The type, when there is one, comes first in IsDefinedBy, followed by each
				// property set.
				if (definitions.Count > 0) item.Relations.Add(Json(["IsDefinedBy", .. definitions]));
				var materialsHere = new List<JsonNode?>();
				// Materials are shared by name, compared ordinally.
				foreach (var name in data.Materials)
				{
					if (!materialItems.TryGetValue(name, out var material))
					{
						materialItems[name] = material = new(Allocate(), "IFCMATERIAL", null, [Json("Name", name, "IFCLABEL")], []);
						items.Add(material);
						materialElements[material] = [];
					}
					materialsHere.Add((long)material.LocalId);
					materialElements[material].Add((long)localId);
				}
				if (materialsHere.Count > 0) item.Relations.Add(Json(["HasAssociations", .. materialsHere]));
			}
			// The reverse links are added only after every element has been seen; each lists its
			// elements in id order.
			foreach (var (item, elements) in typeElements) item.Relations.Add(Json(["ObjectTypeOf", .. elements]));
			foreach (var (item, elements) in materialElements) item.Relations.Add(Json(["AssociatedTo", .. elements]));
		}

		// Geometry ids continue from the counter in this order: centres, shells, materials,
		// samples, then one id for the whole mesh set. nextId keeps the first id left unused.
		uint[] Ids(int n) { var ids = new uint[n]; for (var i = 0; i < n; i++) ids[i] = next++; return ids; }
		var centreIds = Ids(geometry.Centres.Count);
		var shellIds = Ids(geometry.Shells.Count);
		var materialIds = Ids(geometry.Materials.Count);
		var sampleIds = Ids(geometry.Samples.Count);
		var meshIds = Ids(1);
		var nextId = next;

		var b = new FlatBuilder(1048576);
		// Each shell is written as its own object first, and only the offsets go into the shells
		// vector.
		var shellOffsets = geometry.Shells.Select(s => ShellOffset(b, s.Positions, s.Faces)).ToList();
		var shells = b.CreateOffsetVector(shellOffsets);
		var noVertexTables = b.CreateOffsetVector(Array.Empty<int>());
		// Each 32-byte geometry entry holds the shell index, the shell's min and max corners, a
		// flag byte of 1 and three pad bytes. Entries are put in from the last, and each entry's
		// fields from the last, so read forward the index comes first and each corner reads X, Y,
		// Z.
		b.StartVector(32, geometry.Shells.Count, 4);
		for (var i = geometry.Shells.Count - 1; i >= 0; i--) { var s = geometry.Shells[i]; b.Prep(4, 32); b.Pad(3); b.PutSbyte(1); b.Prep(4, 24); b.Prep(4, 12); b.PutFloat(s.Max[2]); b.PutFloat(s.Max[1]); b.PutFloat(s.Max[0]); b.Prep(4, 12); b.PutFloat(s.Min[2]); b.PutFloat(s.Min[1]); b.PutFloat(s.Min[0]); b.PutInt(i); }
		var geometries = b.EndVector(geometry.Shells.Count);
		b.StartVector(6, geometry.Materials.Count, 1);
		// Read forward, each 6-byte material is r, g, b, a, a translucency flag and a zero byte.
		for (var i = geometry.Materials.Count - 1; i >= 0; i--) { var (r, g, bl, a, translucent) = geometry.Materials[i]; b.Prep(1, 6); b.PutSbyte(0); b.PutSbyte((sbyte)(translucent ? 1 : 0)); b.PutByte(a); b.PutByte(bl); b.PutByte(g); b.PutByte(r); }
		var materials = b.EndVector(geometry.Materials.Count);
		b.StartVector(16, geometry.Samples.Count, 4);
		// Read forward, each 16-byte sample is the centre, material and shell indexes, then a
		// zero.
		for (var i = geometry.Samples.Count - 1; i >= 0; i--) { var (centre, material, shell) = geometry.Samples[i]; b.Prep(4, 16); b.PutInt(0); b.PutInt(shell); b.PutInt(material); b.PutInt(centre); }
		var samples = b.EndVector(geometry.Samples.Count);
		b.StartVector(48, geometry.Centres.Count, 8);
		// One transform per element centre, in element order.
		for (var i = geometry.Centres.Count - 1; i >= 0; i--) PutTransform(b, geometry.Centres[i]);
		var centres = b.EndVector(geometry.Centres.Count);
		// One local transform, the identity.
		b.StartVector(48, 1, 8);
		PutTransform(b, (0, 0, 0));
		var localTransforms = b.EndVector(1);
		// The local ids run from 0 to the centre count less one, one per centre.
		var localIds = b.CreateUintVector(Enumerable.Range(0, geometry.Centres.Count).Select(i => (uint)i).ToArray());
		var materialIdVector = b.CreateUintVector(materialIds);
		var shellIdVector = b.CreateUintVector(shellIds);
		var sampleIdVector = b.CreateUintVector(sampleIds);
		var meshIdVector = b.CreateUintVector(meshIds);
		var centreIdVector = b.CreateUintVector(centreIds);

		// The first slot is a struct written inline, so it is put directly before AddStruct takes
		// the current offset; it is another placement at the origin.
		b.StartObject(14);
		b.Prep(8, 48); PutTransform(b, (0, 0, 0));
		b.AddStruct(0, b.Offset());
		b.AddOffset(1, localIds);
		b.AddOffset(2, samples);
		b.AddOffset(3, geometries);
		b.AddOffset(4, materials);
		b.AddOffset(5, noVertexTables);
		b.AddOffset(6, shells);
		b.AddOffset(7, localTransforms);
		b.AddOffset(8, centres);
		b.AddOffset(9, materialIdVector);
		b.AddOffset(10, shellIdVector);
		b.AddOffset(11, sampleIdVector);
		b.AddOffset(12, meshIdVector);
		b.AddOffset(13, centreIdVector);
		var meshesOffset = b.EndObject();

		var attributeOffsets = new List<int>();
		foreach (var item in items)
		{
			// Each item gets a table of its attribute strings, in item order.
			var values = b.CreateStringVector(item.Attributes, true);
			b.StartObject(1);
			b.AddOffset(0, values);
			attributeOffsets.Add(b.EndObject());
		}
		var attributesOffset = b.CreateOffsetVector(attributeOffsets);

		// One entry per item that has relations, with the ids of those items alongside.
		var relatedItems = items.Where(i => i.Relations.Count > 0).ToList();
		var relationOffsets = new List<int>();
		var relationItemIds = new List<int>();
		foreach (var item in relatedItems)
		{
			var relations = b.CreateStringVector(item.Relations, true);
			b.StartObject(1);
			b.AddOffset(0, relations);
			relationOffsets.Add(b.EndObject());
			// These ids let a reader match each relation entry to its item, since items without
			// relations are left out.
			relationItemIds.Add((int)item.LocalId);
		}
		var relationsOffset = b.CreateOffsetVector(relationOffsets);
		var relatedIds = b.CreateIntVector(relationItemIds);

		// The names array starts with the project name and the local time with its UTC offset.
		// Without a context the CRS comes from the scene's root offset and is null when that
		// offset is all zeros. With a context it is a copy of the context's CRS.
		var md = new JsonObject
		{
			["schema"] = "IFC4",
			["names"] = new JsonArray(scene.Project, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture), "", "", "Zensaren", "Zensaren", ""),
			["descriptions"] = new JsonArray(),
			["crs"] = context is null
				? (scene.RootOffset is var (east, north, height) && (east, north, height) != (0, 0, 0)
					? new JsonObject { ["mapConversion"] = new JsonObject { ["eastings"] = east, ["northings"] = north, ["orthogonalHeight"] = height, ["xAxisAbscissa"] = 1.0, ["xAxisOrdinate"] = 0.0, ["scale"] = 1.0 } }
					: null)
				: context.Crs?.DeepClone()
		};
		var mdOffset = b.CreateString(md.ToJsonString(JsonText));
		// When no GUID is given, a new random one is used, so repeated builds differ.
		var modelId = b.CreateString(modelGuid ?? Guid.NewGuid().ToString());
		// Items whose GlobalId Guid22 rejected, and all property, set and material items, are left
		// out; the GUID and id vectors stay paired by position.
		var guidedItems = items.Where(i => i.Guid is not null).ToList();
		var guids = b.CreateStringVector(guidedItems.Select(i => i.Guid!).ToList(), false);
		var guidsItems = b.CreateUintVector(guidedItems.Select(i => i.LocalId).ToList());
		var allItemIds = b.CreateUintVector(items.Select(i => i.LocalId).ToList());
		var categories = b.CreateStringVector(items.Select(i => i.Category).ToList(), true);
		// Takes the distinct full attribute strings of all items, compared ordinally.
		var attributeNames = b.CreateStringVector(items.SelectMany(i => i.Attributes).Distinct(StringComparer.Ordinal).ToList(), true);
		// RelationName takes the name from each entry, so a name appears once however many items
		// use it.
		var relationNames = b.CreateStringVector(items.SelectMany(i => i.Relations).Select(RelationName).Distinct(StringComparer.Ordinal).ToList(), true);
		var ruleTypes = b.CreateOffsetVector(Array.Empty<int>());

		// The spatial tree: an item node holds category nodes, each of them the nodes of its items.
		int CategoryNode(string category, List<int> children)
		{
			// The child vector is made before the node is started, as is every nested value here
			// before the table that holds it.
			var childOffsets = b.CreateOffsetVector(children);
			var categoryName = b.CreateSharedString(category);
			b.StartObject(3);
			b.AddOffset(1, categoryName);
			b.AddOffset(2, childOffsets);
			return b.EndObject();
		}
		int ItemNode(Item item, List<int> children)
		{
			var childOffsets = b.CreateOffsetVector(children);
			b.StartObject(3);
			b.AddOffset(2, childOffsets);
			// Item nodes set slot 0 to the item's local id and leave slot 1, the category name,
			// unset.
			b.AddUint(0, item.LocalId, 0, true);
			return b.EndObject();
		}
		// Groups elements by upper-cased class in first-seen order and pairs each element with its
		// item, found by local id less one; it applies only to elements that have items.
		IEnumerable<(string Category, List<(Item Item, MeshElement Element)> Members)> ByClass(IEnumerable<MeshElement> elements) =>
			elements.GroupBy(el => el.IfcClass.ToUpperInvariant()).Select(x => (x.Key, x.Select(el => (items[(int)elementIds[el] - 1], el)).ToList()));
		int TreeNode(Item item, IEnumerable<(string Category, List<(Item Item, MeshElement Element)> Members)> groups)
		{
			var children = new List<int>();
			foreach (var (category, members) in groups) children.Add(CategoryNode(category, members.Select(ElementNode).ToList()));
			return ItemNode(item, children);
		}
		// An assembly's node holds category nodes for its children, while a leaf element's node
		// has no children.
		int ElementNode((Item Item, MeshElement Element) member) =>
			TreeNode(member.Item, member.Element is not null && member.Element.IsAssembly ? ByClass(member.Element.Children) : []);

		// Storeys are walked from their top-level elements, not the flattened list, with
		// assemblies carrying their children beneath them. Only storey groups and the site group
		// appear in the tree.
		var storeyNodes = groupItems.Where(x => x.Group.IfcClass == "IfcBuildingStorey").Select(x => TreeNode(x.Item, ByClass(x.Group.Elements))).ToList();
		var buildingChildren = new List<int>();
		// With no storeys, the building node has no children.
		if (storeyNodes.Count > 0) buildingChildren.Add(CategoryNode("IFCBUILDINGSTOREY", storeyNodes));
		var buildingNode = ItemNode(building, buildingChildren);
		var siteChildren = new List<int> { CategoryNode("IFCBUILDING", [buildingNode]) };
		// Elements of a site group sit directly under the site, beside the building category.
		if (siteGroup.Group is not null)
			foreach (var (category, members) in ByClass(siteGroup.Group.Elements))
				siteChildren.Add(CategoryNode(category, members.Select(ElementNode).ToList()));
		var siteNode = ItemNode(site, siteChildren);
		// The tree's root is a category node for the project, not the project item itself.
		var nodeProject = CategoryNode("IFCPROJECT", [ItemNode(project, [CategoryNode("IFCSITE", [siteNode])])]);

		b.StartObject(15);
		b.AddOffset(0, mdOffset);
		b.AddOffset(1, guids);
		b.AddOffset(2, guidsItems);
		// The first id that no item or geometry entry has taken.
		b.AddUint(3, nextId, 0, false);
		b.AddOffset(4, allItemIds);
		b.AddOffset(5, categories);
		b.AddOffset(6, meshesOffset);
		b.AddOffset(7, attributesOffset);
		b.AddOffset(8, relationsOffset);
		b.AddOffset(9, relatedIds);
		b.AddOffset(10, modelId);
		b.AddOffset(11, nodeProject);
		b.AddOffset(12, attributeNames);
		b.AddOffset(13, relationNames);
		b.AddOffset(14, ruleTypes);
		return b.Finish(b.EndObject());
	}

	/// <summary>
	/// Relation strings start with [" so the name runs from index 2 to the next quote:
	/// ["Decomposes",5] gives Decomposes. With no closing quote, or an empty name, the whole string
	/// comes back.
	/// </summary>
	static string RelationName(string relation)
	{
		var end = relation.IndexOf('"', 2);
		return end <= 2 ? relation : relation.Substring(2, end - 2);
	}

	// A GlobalId is kept only in its 22-character compressed form.
	static string? Guid22(string? id) => id?.Length == 22 ? id : null;

	/// <summary>A transform: the position as doubles, preceded by two axis vectors.</summary>
	static void PutTransform(FlatBuilder b, (double X, double Y, double Z) pos)
	{
		// Fields are put in last first, so read forward the struct holds X, Y, Z as doubles, then
		// the float vectors (1,0,0) and (0,1,0).
		b.Prep(8, 48);
		b.Prep(4, 12); b.PutFloat(0); b.PutFloat(1); b.PutFloat(0);
		b.Prep(4, 12); b.PutFloat(0); b.PutFloat(0); b.PutFloat(1);
		b.Prep(8, 24);
		b.PutDouble(pos.Z); b.PutDouble(pos.Y); b.PutDouble(pos.X);
	}

	/// <summary>Writes one shell: its profiles and holes as 16- or 32-bit index loops, its face ids and its positions.</summary>
	static int ShellOffset(FlatBuilder b, float[] points, FragFaces.Polygons faces)
	{
		// The index width depends on the vertex count, e.g. 70000 vertices is above 65535, so
		// indices take 32 bits because 16 bits can't address them all.
		var count = points.Length / 3;
		var big = count > ushort.MaxValue;
		int Indices(int[] loop) => big ? b.CreateUintVector(loop.Select(v => (uint)v).ToArray()) : b.CreateUshortVector(loop.Select(t => (ushort)t).ToArray());
		var profiles = new List<int>(faces.Profiles.Count);
		foreach (var profile in faces.Profiles) { var offset = Indices(profile); b.StartObject(1); b.AddOffset(0, offset); profiles.Add(b.EndObject()); }
		var profilesOffset = b.CreateOffsetVector(profiles);
		var holes = new List<int>(faces.Holes.Count);
		// The hole id is cast to 16 bits and written with 0 as the field's default.
		foreach (var (loop, id) in faces.Holes) { var offset = Indices(loop); b.StartObject(2); b.AddOffset(0, offset); b.AddUshort(1, (ushort)id, 0); holes.Add(b.EndObject()); }
		var holesOffset = b.CreateOffsetVector(holes);
		var lines = b.CreateOffsetVector(Array.Empty<int>());
		var faceIds = b.CreateUshortVector(faces.FaceIds);
		b.StartVector(12, count, 4);
		// Positions go in from the last vertex, each as Z, Y, X, so read forward they come in
		// order as X, Y, Z.
		for (var i = count - 1; i >= 0; i--) { b.Prep(4, 12); b.PutFloat(points[i * 3 + 2]); b.PutFloat(points[i * 3 + 1]); b.PutFloat(points[i * 3]); }
		var positions = b.EndVector(count);
		b.StartObject(7);
		// Slots swap with the index width: 16-bit profiles and holes use slots 0 and 1, 32-bit
		// ones use slots 3 and 4, and the two other slots get the empty lines vector. Slot 5
		// records which width was used.
		b.AddOffset(big ? 3 : 0, profilesOffset);
		b.AddOffset(big ? 0 : 3, lines);
		b.AddOffset(big ? 4 : 1, holesOffset);
		b.AddOffset(big ? 1 : 4, lines);
		b.AddOffset(2, positions);
		b.AddOffset(6, faceIds);
		b.AddSbyte(5, (sbyte)(big ? 1 : 0), 0);
		return b.EndObject();
	}

	/// <summary>
	/// Guid is null for items with no valid GlobalId. Later steps fill the Attributes and Relations
	/// lists as they add links.
	/// </summary>
	sealed record Item(uint LocalId, string Category, string? Guid, List<string> Attributes, List<string> Relations);

	/// <summary>
	/// Centres are indexed in element order, and shells and materials are deduplicated. Each sample
	/// ties one part to its centre, material and shell by index.
	/// </summary>
	sealed class Geometry
	{
		public readonly List<(double X, double Y, double Z)> Centres = [];
		public readonly List<(float[] Positions, FragFaces.Polygons Faces, float[] Min, float[] Max)> Shells = [];
		readonly Dictionary<string, int> _shellIndex = [];
		public readonly List<(byte R, byte G, byte B, byte A, bool Translucent)> Materials = [];
		readonly Dictionary<(byte, byte, byte, byte, bool), int> _materialIndex = [];
		public readonly List<(int Centre, int Material, int Shell)> Samples = [];

		int Material(MeshMaterial m)
		{
			// Scales a 0 to 1 channel to a byte, e.g. 0.5 gives 127.5, which Math.Round takes to
			// the even 128; values outside that range clamp to 0 or 255.
			static byte C(float v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);
			// Alpha below 1 marks the colour as translucent, and an equal key reuses the same
			// material index.
			var key = (C(m.R), C(m.G), C(m.B), C(m.Alpha), m.Alpha < 1f);
			if (_materialIndex.TryGetValue(key, out var i)) return i;
			Materials.Add(key);
			return _materialIndex[key] = Materials.Count - 1;
		}

		public void Add(MeshElement e, IReadOnlyList<MeshMaterial> materials)
		{
			// With no parts the bounds stay at the float extremes, and because float.MaxValue and
			// float.MinValue cancel, the centre is then 0, 0, 0.
			var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
			var max = new[] { float.MinValue, float.MinValue, float.MinValue };
			foreach (var part in e.Parts)
			{
				var (partMin, partMax) = MeshMath.Bounds(part.Positions);
				for (var a = 0; a < 3; a++) { min[a] = Math.Min(min[a], partMin[a]); max[a] = Math.Max(max[a], partMax[a]); }
			}
			var (cx, cy, cz) = ((min[0] + max[0]) / 2d, (min[1] + max[1]) / 2d, (min[2] + max[2]) / 2d);
			var centre = Centres.Count;
			// The centre is stored Y-up, to match the welded positions.
			Centres.Add(MeshMath.ToYUp(cx, cy, cz));
			// The shells are stored relative to the element's bounding-box centre, which the centre transform carries back.
			foreach (var part in e.Parts)
			{
				// A part with fewer than three indices adds no shell and no sample, though the
				// element keeps its centre.
				if (part.Indices.Length < 3) continue;
				var (poolPositions, tris) = Welded(part, cx, cy, cz);
				var faceIds = FaceIds(poolPositions, tris);
				// Because positions are relative to the centre, the same part at two places hashes
				// alike and shares one shell.
				var shellKey = Key(poolPositions, tris, faceIds);
				if (!_shellIndex.TryGetValue(shellKey, out var shell))
				{
					var (partMin, partMax) = MeshMath.Bounds(poolPositions);
					Shells.Add((poolPositions, FragFaces.Of(poolPositions, tris, faceIds), partMin, partMax));
					shell = _shellIndex[shellKey] = Shells.Count - 1;
				}
				// part.Material indexes the scene's material list.
				Samples.Add((centre, Material(materials[part.Material]), shell));
			}
		}

		/// <summary>Moves a part to the element's centre, turns it Y-up and welds vertices that agree to five decimals.</summary>
		static (float[] Positions, int[] Triangles) Welded(MeshPart p, double cx, double cy, double cz)
		{
			static float Q(double v) => (float)MeshMath.Round(v, 5);
			var map = new Dictionary<(float, float, float), int>();
			var pool = new List<float>();
			var raw = new int[p.Positions.Length / 3];
			for (var i = 0; i < raw.Length; i++)
			{
				// Each vertex is first moved by the centre and then turned Y-up.
				var (X, Y, Z) = MeshMath.ToYUp(p.Positions[i * 3] - cx, p.Positions[i * 3 + 1] - cy, p.Positions[i * 3 + 2] - cz);
				var key = (Q(X), Q(Y), Q(Z));
				// The first vertex to reach a rounded key gets the next pool index, and later
				// matches reuse it.
				if (!map.TryGetValue(key, out var mapped)) { mapped = map[key] = map.Count; pool.Add(key.Item1); pool.Add(key.Item2); pool.Add(key.Item3); }
				raw[i] = mapped;
			}
			// Trailing indices short of a full triangle are dropped, e.g. eight indices keep six.
			var tris = new int[p.Indices.Length / 3 * 3];
			for (var i = 0; i < tris.Length; i++) tris[i] = raw[p.Indices[i]];
			return ([.. pool], tris);
		}

		/// <summary>One id per plane: triangles whose rounded normal and offset agree share an id.</summary>
		static ushort[] FaceIds(float[] pts, int[] tris)
		{
			static double R(double w) => MeshMath.Round(w, 4);
			var groups = new Dictionary<(double, double, double, double), int>();
			var ids = new ushort[tris.Length / 3];
			for (var t = 0; t < ids.Length; t++)
			{
				var (a, b, c) = (tris[t * 3] * 3, tris[t * 3 + 1] * 3, tris[t * 3 + 2] * 3);
				double u0 = pts[b] - pts[a]; double u1 = pts[b + 1] - pts[a + 1]; double u2 = pts[b + 2] - pts[a + 2];
				double v0 = pts[c] - pts[a]; double v1 = pts[c + 1] - pts[a + 1]; double v2 = pts[c + 2] - pts[a + 2];
				var n0 = u1 * v2 - u2 * v1; var n1 = u2 * v0 - u0 * v2; var n2 = u0 * v1 - u1 * v0;
				var length = Math.Sqrt(n0 * n0 + n1 * n1 + n2 * n2);
				// A degenerate triangle keeps a zero normal and zero offset, so all such triangles
				// share one id.
				if (length > 0) { n0 /= length; n1 /= length; n2 /= length; }
				var d = n0 * pts[a] + n1 * pts[a + 1] + n2 * pts[a + 2];
				// E.g. two triangles in the plane y = 2 that face +Y both give (0, 1, 0, 2) and
				// share an id.
				var key = (R(n0), R(n1), R(n2), R(d));
				if (!groups.TryGetValue(key, out var id)) id = groups[key] = groups.Count;
				// Plane counts past 65536 wrap, so plane number 65536 gets id 0 again.
				ids[t] = (ushort)(id % 65536);
			}
			return ids;
		}

		/// <summary>SHA-256 over a shell's positions, triangles and face ids, so that equal shells are stored once.</summary>
		static string Key(float[] points, int[] tris, ushort[] faces)
		{
			using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			// Hashes the raw in-memory bytes of each array, so any difference in a single float,
			// index or face id gives a new shell.
			hash.AppendData(MemoryMarshal.AsBytes(points.AsSpan()));
			hash.AppendData(MemoryMarshal.AsBytes(tris.AsSpan()));
			hash.AppendData(MemoryMarshal.AsBytes(faces.AsSpan()));
			return Convert.ToHexString(hash.GetHashAndReset());
		}
	}
}
