/*
 * Holds a BOS model as parallel lists that mirror its parquet tables, and converts between those
 * lists and a zip archive. Builders fill the lists through Intern, Descriptor and Entity, whose
 * private dictionaries store each string and each descriptor row once; Write then emits one
 * uncompressed parquet entry per table plus a JSON manifest. Read goes the other way: it loads
 * every parquet and JSON entry into named column lists, then copies the tables it finds into a
 * fresh instance, finding each column by name or, failing that, by position. Rows refer to one
 * another only by integer index.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Zensaren.Model;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Zensaren.Mesh.Bos
{
    /// <summary>The data model of a BOS v0.3 file: a zip of parquet.</summary>
    /// <remarks>
    /// String columns are indices into <see cref="Strings" />, and -1 means absent. This class
    /// keeps them in that form.
    /// </remarks>
    public sealed class BosData
    {

        /// <summary>Coordinates are logical values times this, so they stay integers.</summary>
        public const float VertexScale = 10000f;

        /// <summary>
        /// Written into the manifest under BimOpenSchemaVersion; Read does not compare it with
        /// anything.
        /// </summary>
        public const string Version = "0.3";

        /// <summary>
        /// Write ignores this and always writes the fixed name; Read sets it from every JSON entry
        /// it parses, so the last parsed entry wins, even when that entry has neither key and
        /// yields null.
        /// </summary>
        public string? Generator { get; set; }
        public List<string> Strings { get; } = new ();

        /// <summary>The number column; quantities in Parameters were resolved through this.</summary>
        public List<float> Numbers { get; } = new ();

        /// <summary>(Title, Path), string indices, -1 when absent.</summary>
        public List<(int Title, int Path)> Documents { get; } = new ();

        /// <summary>
        /// Floats as stored, not scaled by VertexScale; Read fills it row by row from the X, Y and
        /// Z columns.
        /// </summary>
        public List<(float X, float Y, float Z)> Points { get; } = new ();
        /// <summary>
        /// Name, Units and Group are string indices (-1 when absent); Type is written as its
        /// integer value and cast back on read.
        /// </summary>
        public List<(int Name, int Units, int Group, BosParameterType Type)> Descriptors { get; } = new ();

        /// <summary>The raw Parameters table; the reading layer resolves Value through
        /// Numbers.</summary>
        public List<(int Entity, int Descriptor, int Value)> Parameters { get; } = new ();

        /// <summary>
        /// LocalId is -1 for rows made by Entity; GlobalId and Name are string indices, while
        /// Category and Type are kept as the raw integers given.
        /// </summary>
        public List<(long LocalId, int GlobalId, int Document, int Name, int Category, int Type)>
            Entities
        { get; } = new ();

        /// <summary>
        /// The relation type travels as an integer in the RelationType column and is cast back to
        /// BosRelation on read.
        /// </summary>
        public List<(int EntityA, int EntityB, BosRelation Type)> Relations { get; } = new ();

        /// <summary>
        /// Written with Text under the column name Message; Read does not fill this list.
        /// </summary>
        public List<(int Type, int Document, int Entity, int Text)> Diagnostics { get; } = new ();

        /// <summary>
        /// Flags is written as a byte column named InstanceFlags and comes back as 0 when a file
        /// lacks it.
        /// </summary>
        public List<(int Entity, int Material, int Mesh, int Transform, byte Flags)> Instances
        { get; } = new ();

        // One buffer, all meshes packed end to end; MeshVertexOffset says where each starts.
        public List<int> VertexX { get; } = new ();
        /// <summary>
        /// The three coordinate lists are parallel, so vertex i is (VertexX[i], VertexY[i],
        /// VertexZ[i]) and all three must grow together.
        /// </summary>
        public List<int> VertexY { get; } = new ();
        public List<int> VertexZ { get; } = new ();
        /// <summary>
        /// One index buffer for every mesh; MeshRange cuts it at each mesh's IndexOffset.
        /// </summary>
        public List<int> Indices { get; } = new ();
        /// <summary>
        /// The tuple puts the index offset first, the reverse of the order MeshRange returns its
        /// ranges in.
        /// </summary>
        public List<(int IndexOffset, int VertexOffset)> Meshes { get; } = new ();
        /// <summary>
        /// Channels are bytes, 0 to 255; the tuple puts Roughness before Metallic, while the file
        /// puts Metallic first, and both Read and Write map them by column name.
        /// </summary>
        public List<(byte R, byte G, byte B, byte A, byte Roughness, byte Metallic)> Materials
        { get; } = new ();
        /// <summary>
        /// A translation, a rotation quaternion (Qx, Qy, Qz, Qw) and a scale per axis, written as
        /// TransformTX through TransformSZ.
        /// </summary>
        public List<(float X, float Y, float Z, float Qx, float Qy, float Qz, float Qw,
                     float Sx, float Sy, float Sz)> Transforms { get; } = new ();

        /// <summary>The source text of string i, or null for the empty reference.</summary>
        public string? Text(int i) => i < 0 || i >= Strings.Count ? null : Strings[i];

        /// <summary>The vertex range, then the index range, of mesh <paramref name="m" />; the
        /// last mesh runs to the end of the buffers.</summary>
        public (int VertexStart, int VertexEnd, int IndexStart, int IndexEnd) MeshRange(int m)
        {
            // Ends are exclusive and come from the next mesh's starts. With Meshes [(0,0),(6,4)],
            // 12 indices and 8 vertices, mesh 0 is vertices 0..4 and indices 0..6, and mesh 1 is
            // vertices 4..8 and indices 6..12.
            var (idx, vtx) = Meshes[m];
            // The result is only meaningful when offsets ascend in list order; an m outside Meshes
            // throws from the list indexer.
            var (idxHi, vtxHi) = m + 1 < Meshes.Count ? Meshes[m + 1]
                                                      : (Indices.Count, VertexX.Count);
            return (vtx, vtxHi, idx, idxHi);
        }

        /// <returns>The index of the string in <see cref="Strings" />, adding it if it is new;
        /// -1 for null.</returns>
        public int Intern(string? s)
        {
            // Null never enters the table; -1 maps back to null through Text.
            if (s is null) return -1;
            // The default string comparer is ordinal, so Intern("Wall") twice returns the same
            // index, but "wall" gets its own.
            if (stringIndex.TryGetValue(s, out var at)) return at;
            // The index is recorded before the append, so it equals Strings.Count - 1 afterwards.
            stringIndex[s] = Strings.Count;
            Strings.Add(s);
            return Strings.Count - 1;
        }

        /// <returns>The number of the descriptor with this name, units, group and type,
        /// making it if there is none yet.</returns>
        /// <remarks>
        /// Two parameters share a descriptor if everything about them is the same.
        /// </remarks>
        public int Descriptor(string name, string? group, BosParameterType type, string? units = null)
        {
            // The signature takes group before units, but the key stores units before group,
            // matching the Descriptors row layout. Null units or group intern to -1, so leaving
            // units out and passing null give the same descriptor.
            var key = (Intern(name), Intern(units), Intern(group), type);
            if (descriptorIndex.TryGetValue(key, out var at)) return at;
            // Dictionary and list grow in step, so the stored value is always the row's position
            // in Descriptors.
            descriptorIndex[key] = Descriptors.Count;
            Descriptors.Add(key);
            return Descriptors.Count - 1;
        }

        /// <summary>Adds an entity with no local id and returns its index in
        /// <see cref="Entities" />.</summary>
        public int Entity(string name, int category = -1, string? globalId = null, int type = -1,
            int document = 0)
        {
            // Only the strings are interned; category, type and document go in as the integers
            // given, and LocalId is always -1 here.
            Entities.Add((-1, Intern(globalId), document, Intern(name), category, type));
            return Entities.Count - 1;
        }

        /// <summary>
        /// Throws InvalidDataException when the zip has no Entities entry or a parquet entry fails
        /// to parse; every other table is optional and leaves its list empty.
        /// </summary>
        public static BosData Read(byte[] bytes)
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            // Table names match without regard to case, so an entry named entities.parquet fills
            // the Entities table.
            var tables = new Dictionary<string, List<ParquetColumn>>(
                System.StringComparer.OrdinalIgnoreCase);
            var d = new BosData();
            foreach (var entry in zip.Entries)
            {
                // Name is only the file part of the entry path, so same-named entries in different
                // folders map to one table and the later one replaces the earlier.
                var name = Path.GetFileNameWithoutExtension(entry.Name);
                var isParquet = entry.Name.EndsWith(".parquet",
                    System.StringComparison.OrdinalIgnoreCase);
                // Entries that are neither parquet nor JSON are skipped before their bodies are
                // read.
                if (!(isParquet || entry.Name.EndsWith(".json",
                    System.StringComparison.OrdinalIgnoreCase)))
                    continue;
                byte[] body;
                using (var s = entry.Open()) body = BoundedRead.Exactly(s, entry.Length, entry.Name);
                if (isParquet)
                {
                    // Parse errors are rethrown with the entry name in front, so the message says
                    // which file failed.
                    try { tables[name] = Parquet.Read(body); }
                    catch (System.IO.InvalidDataException e)
                    { throw new System.IO.InvalidDataException(entry.Name + ": " + e.Message); }
                }
                else
                    try { d.Generator = (JsonNode.Parse(body) as JsonObject)?["GeneratorApplication"]
                        ?.GetValue<string>() ?? (JsonNode.Parse(body) as JsonObject)?["generatorApplication"]?.GetValue<string>(); }
                    catch (JsonException) { }
            }

            // Entities is the only table the read cannot do without.
            if (!tables.ContainsKey("Entities"))
                throw new InvalidDataException("it has no Entities table");
            // Null cells become empty strings, so after Read, Text returns null only for indices
            // out of range.
            var strings = Has("Strings", ref tables) ? Col("Strings", "Strings", 0, ref tables).Strings : null;
            if (Has("Strings", ref tables))
                d.Strings.AddRange(strings?.Select(s => s ?? "") ?? System.Array.Empty<string>());

            // Numbers must be loaded before SingleParameters appends to it. With 3 numbers in the
            // file and 2 SingleParameters rows, those rows get Value 3 and 4 and Numbers ends with
            // 5 entries.
            if (Has("Numbers", ref tables)) d.Numbers.AddRange(Col("Numbers", "Numbers", 0, ref tables).AsFloats());
            // Pair stops at the shorter column.
            if (Has("Documents", ref tables))
                Pair(Col("Documents", "Title", 0, ref tables).AsInts(), Col("Documents", "Path", 1, ref tables).AsInts(),
                    d.Documents);
            // Y and Z must have at least as many rows as X, because the loop runs over X alone.
            if (Has("Points", ref tables))
            {
                var x = Col("Points", "X", 0, ref tables).AsFloats();
                var y = Col("Points", "Y", 1, ref tables).AsFloats();
                var z = Col("Points", "Z", 2, ref tables).AsFloats();
                for (var i = 0; i < x.Length; i++) d.Points.Add((x[i], y[i], z[i]));
            }
            if (Has("Descriptors", ref tables))
            {
                var name = Col("Descriptors", "Name", 0, ref tables).AsInts();
                var units = Col("Descriptors", "Units", 1, ref tables).AsInts();
                var group = Col("Descriptors", "Group", 2, ref tables).AsInts();
                var type = Col("Descriptors", "Type", 3, ref tables).AsInts();
                for (var i = 0; i < name.Length; i++)
                    d.Descriptors.Add((name[i], units[i], group[i], (BosParameterType)type[i]));
            }
            // The generic table comes first, then the four typed tables in this fixed order, all
            // appended into one Parameters list with Value kept exactly as stored.
            if (Has("Parameters", ref tables)) PullParameters("Parameters", ref tables, ref d);
            foreach (var single in new[] { "IntegerParameters", "StringParameters", "EntityParameters", "PointParameters" })
                if (Has(single, ref tables)) PullParameters(single, ref tables, ref d);
            // These rows carry their float inline; each value is appended to Numbers and the row's
            // Value points at it, so everything lands in the same indexed form.
            if (Has("SingleParameters", ref tables))
            {
                var entity = Col("SingleParameters", "Entity", 0, ref tables).AsInts();
                var descriptor = Col("SingleParameters", "Descriptor", 1, ref tables).AsInts();
                var value = Col("SingleParameters", "Value", 2, ref tables).AsFloats();
                for (var i = 0; i < entity.Length; i++)
                {
                    d.Parameters.Add((entity[i], descriptor[i], d.Numbers.Count));
                    d.Numbers.Add(value[i]);
                }
            }

            // Each Entities column falls back to positions 0 to 5 when its name is missing.
            var local = Col("Entities", "LocalId", 0, ref tables).AsLongs();
            var global = Col("Entities", "GlobalId", 1, ref tables).AsInts();
            var document = Col("Entities", "Document", 2, ref tables).AsInts();
            var name2 = Col("Entities", "Name", 3, ref tables).AsInts();
            var category = Col("Entities", "Category", 4, ref tables).AsInts();
            var type2 = Col("Entities", "Type", 5, ref tables).AsInts();
            for (var i = 0; i < local.Length; i++)
                d.Entities.Add((local[i], global[i], document[i], name2[i], category[i], type2[i]));

            // The type column is read as integers and cast to BosRelation.
            if (Has("Relations", ref tables))
            {
                var a = Col("Relations", "EntityA", 0, ref tables).AsInts();
                var b = Col("Relations", "EntityB", 1, ref tables).AsInts();
                var type = Col("Relations", "RelationType", 2, ref tables).AsInts();
                for (var i = 0; i < a.Length; i++)
                    d.Relations.Add((a[i], b[i], (BosRelation)type[i]));
            }

            if (Has("Instances", ref tables))
            {
                var entity = Col("Instances", "InstanceEntityIndex", 0, ref tables).AsInts();
                var material = Col("Instances", "InstanceMaterialIndex", 1, ref tables).AsInts();
                var mesh = Col("Instances", "InstanceMeshIndex", 2, ref tables).AsInts();
                var transform = Col("Instances", "InstanceTransformIndex", 3, ref tables).AsInts();
                // Absent in files written before flags existed; Flags is 0.
                var flags = tables["Instances"].FirstOrDefault(c => c.Name == "InstanceFlags")?.AsInts();
                for (var i = 0; i < entity.Length; i++)
                    d.Instances.Add((entity[i], material[i], mesh[i], transform[i],
                        (byte)(flags != null && i < flags.Length ? flags[i] : 0)));
            }

            // The three coordinate columns are appended as read; nothing checks that their lengths
            // agree.
            if (Has("VertexBuffer", ref tables))
            {
                d.VertexX.AddRange(Col("VertexBuffer", "VertexX", 0, ref tables).AsInts());
                d.VertexY.AddRange(Col("VertexBuffer", "VertexY", 1, ref tables).AsInts());
                d.VertexZ.AddRange(Col("VertexBuffer", "VertexZ", 2, ref tables).AsInts());
            }
            if (Has("IndexBuffer", ref tables))
                d.Indices.AddRange(Col("IndexBuffer", "IndexBuffer", 0, ref tables).AsInts());
            // Both offset columns are paired row by row, and any extra rows in the longer one are
            // dropped.
            if (Has("Meshes", ref tables))
                Pair(Col("Meshes", "MeshIndexOffset", 0, ref tables).AsInts(),
                    Col("Meshes", "MeshVertexOffset", 1, ref tables).AsInts(), d.Meshes);
            // Positions 4 and 5 are Metallic and then Roughness, matching Write's column order;
            // values are cast to bytes without range checks.
            if (Has("Materials", ref tables))
            {
                var r = Mat("MaterialRed", 0, ref tables);
                var g = Mat("MaterialGreen", 1, ref tables);
                var b = Mat("MaterialBlue", 2, ref tables);
                var a = Mat("MaterialAlpha", 3, ref tables);
                var metal = Mat("MaterialMetallic", 4, ref tables);
                var rough = Mat("MaterialRoughness", 5, ref tables);
                for (var i = 0; i < r.Length; i++)
                    d.Materials.Add((
                        (byte)r[i], (byte)g[i], (byte)b[i],
                        (byte)a[i], (byte)rough[i], (byte)metal[i]));
            }
            // Ten float columns in the same order Write emits them; every column must be at least
            // as long as TransformTX.
            if (Has("Transforms", ref tables))
            {
                var tx = Xf("TransformTX", 0, ref tables);
                var ty = Xf("TransformTY", 1, ref tables);
                var tz = Xf("TransformTZ", 2, ref tables);
                var qx = Xf("TransformQX", 3, ref tables);
                var qy = Xf("TransformQY", 4, ref tables);
                var qz = Xf("TransformQZ", 5, ref tables);
                var qw = Xf("TransformQW", 6, ref tables);
                var sx = Xf("TransformSX", 7, ref tables);
                var sy = Xf("TransformSY", 8, ref tables);
                var sz = Xf("TransformSZ", 9, ref tables);
                for (var i = 0; i < tx.Length; i++)
                    d.Transforms.Add((tx[i], ty[i], tz[i], qx[i], qy[i], qz[i], qw[i], sx[i], sy[i], sz[i]));
            }
            return d;

            // A table counts as present only when it has at least one column. Every table Write
            // emits has columns, so Has is true for them even with zero rows.
            bool Has(string t, ref Dictionary<string, List<ParquetColumn>> tables) =>
                tables.ContainsKey(t) && tables[t].Count > 0;
        }

        /// <summary>The named column, or the <paramref name="at" />-th if there is none with that
        /// name.</summary>
        static ParquetColumn Col(string table, string name, int at,
            ref Dictionary<string, List<ParquetColumn>> tables)
        {
            // Callers check Has first, except for Entities, which the earlier check guards. An
            // Entities entry with no columns fails here with "has no column LocalId".
            var cols = tables[table];
            // Column names are compared exactly, with case, unlike table names.
            var col = cols.FirstOrDefault(c => c.Name == name);
            if (col == null)
            {
                if (at >= cols.Count)
                    throw new InvalidDataException(table + " has no column " + name);
                col = cols[at];
            }
            return col;
        }

        /// <summary>
        /// Fixes the table name for the six Materials columns.
        /// </summary>
        static int[] Mat(string n, int at, ref Dictionary<string, List<ParquetColumn>> tables) =>
            Col("Materials", n, at, ref tables).AsInts();
        /// <summary>
        /// Fixes the table name for the ten Transforms columns.
        /// </summary>
        static float[] Xf(string n, int at, ref Dictionary<string, List<ParquetColumn>> tables) =>
            Col("Transforms", n, at, ref tables).AsFloats();

        /// <summary>
        /// Value is read as integers, so every row pulled here keeps its stored index and nothing
        /// is resolved through Numbers.
        /// </summary>
        static void PullParameters(string table, ref Dictionary<string, List<ParquetColumn>> tables,
            ref BosData d)
        {
            var entity = Col(table, "Entity", 0, ref tables).AsInts();
            var descriptor = Col(table, "Descriptor", 1, ref tables).AsInts();
            var value = Col(table, "Value", 2, ref tables).AsInts();
            for (var i = 0; i < entity.Length; i++)
                d.Parameters.Add((entity[i], descriptor[i], value[i]));
        }

        /// <summary>
        /// Extra rows in the longer array are dropped, so 3 titles and 2 paths give 2 pairs.
        /// </summary>
        internal static void Pair(int[] a, int[] b, List<(int, int)> o)
        {
            for (var i = 0; i < a.Length && i < b.Length; i++) o.Add((a[i], b[i]));
        }

        /// <returns>The zip with <c>Manifest.json</c> plus one parquet file per table.</returns>
        /// <param name="generatorVersion">Written into the manifest.</param>
        public byte[] Write(string generatorVersion)
        {
            ParquetColumn I(string n, IEnumerable<int> v) => new ParquetColumn(n) { Ints = v.ToArray() };
            ParquetColumn B(string n, IEnumerable<byte> v) =>
                new ParquetColumn(n) { Ints = v.Select(x => (int)x).ToArray(), Byte = true };
            ParquetColumn F(string n, IEnumerable<float> v) => new ParquetColumn(n) { Floats = v.ToArray() };
            using var buffer = new MemoryStream();
            // leaveOpen is true, so disposing the zip writes its closing data into buffer without
            // closing it, and buffer can still be read afterwards.
            using var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true);
            void Table(string name, params ParquetColumn[] cols)
            {
                // Each table entry is stored without compression, while the manifest uses
                // CompressionLevel.Optimal.
                using var s = zip.CreateEntry(name + ".parquet", CompressionLevel.NoCompression).Open();
                s.Write(Parquet.Write(cols, 4));
            }

            // Every table is written even when its list is empty, so a file from Write always has
            // all fifteen parquet entries.
            Table("Diagnostics",
                I("Type", Diagnostics.Select(x => x.Type)),
                I("Document", Diagnostics.Select(x => x.Document)),
                I("Entity", Diagnostics.Select(x => x.Entity)),
                I("Message", Diagnostics.Select(x => x.Text)));
            Table("Points",
                F("X", Points.Select(p => p.X)), F("Y", Points.Select(p => p.Y)),
                F("Z", Points.Select(p => p.Z)));
            // Strings never holds null through Intern, so each cell is a real string.
            Table("Strings", new ParquetColumn("Strings") { Strings = Strings.Select(s => s).ToArray() });
            Table("Descriptors",
                I("Name", Descriptors.Select(x => x.Name)),
                I("Units", Descriptors.Select(x => x.Units)),
                I("Group", Descriptors.Select(x => x.Group)),
                I("Type", Descriptors.Select(x => (int)x.Type)));
            Table("Documents",
                I("Title", Documents.Select(x => x.Title)),
                I("Path", Documents.Select(x => x.Path)));

            // LocalId is the only long column, so it goes through a Longs array rather than I.
            Table("Entities",
                new ParquetColumn("LocalId") { Longs = Entities.Select(x => x.LocalId).ToArray() },
                I("GlobalId", Entities.Select(x => x.GlobalId)),
                I("Document", Entities.Select(x => x.Document)),
                I("Name", Entities.Select(x => x.Name)),
                I("Category", Entities.Select(x => x.Category)),
                I("Type", Entities.Select(x => x.Type)));
            Table("Relations",
                I("EntityA", Relations.Select(x => x.EntityA)),
                I("EntityB", Relations.Select(x => x.EntityB)),
                I("RelationType", Relations.Select(x => (int)x.Type)));
            Table("Parameters",
                I("Entity", Parameters.Select(x => x.Entity)),
                I("Descriptor", Parameters.Select(x => x.Descriptor)),
                I("Value", Parameters.Select(x => x.Value)));
            // Written as floats; Parameters.Value rows index into this column.
            Table("Numbers", F("Numbers", Numbers));

            // Metallic precedes Roughness here, the positional order Read falls back on for
            // columns 4 and 5.
            Table("Materials",
                B("MaterialRed", Materials.Select(m => m.R)),
                B("MaterialGreen", Materials.Select(m => m.G)),
                B("MaterialBlue", Materials.Select(m => m.B)),
                B("MaterialAlpha", Materials.Select(m => m.A)),
                B("MaterialMetallic", Materials.Select(m => m.Metallic)),
                B("MaterialRoughness", Materials.Select(m => m.Roughness)));

            // The vertex columns are written as they stand, so they must already be the same
            // length.
            Table("VertexBuffer", I("VertexX", VertexX), I("VertexY", VertexY), I("VertexZ", VertexZ));
            Table("IndexBuffer", I("IndexBuffer", Indices));
            // Flags go out as a byte column, the one Read looks up by name alone.
            Table("Instances",
                I("InstanceEntityIndex", Instances.Select(x => x.Entity)),
                I("InstanceMaterialIndex", Instances.Select(x => x.Material)),
                I("InstanceMeshIndex", Instances.Select(x => x.Mesh)),
                I("InstanceTransformIndex", Instances.Select(x => x.Transform)),
                B("InstanceFlags", Instances.Select(x => x.Flags)));
            // Column order matches Read's fallback positions 0 and 1.
            Table("Meshes",
                I("MeshIndexOffset", Meshes.Select(m => m.IndexOffset)),
                I("MeshVertexOffset", Meshes.Select(m => m.VertexOffset)));
            // Columns follow the tuple order, which matches Read's fallback positions 0 to 9.
            Table("Transforms",
                F("TransformTX", Transforms.Select(t => t.X)),
                F("TransformTY", Transforms.Select(t => t.Y)),
                F("TransformTZ", Transforms.Select(t => t.Z)),
                F("TransformQX", Transforms.Select(t => t.Qx)),
                F("TransformQY", Transforms.Select(t => t.Qy)),
                F("TransformQZ", Transforms.Select(t => t.Qz)),
                F("TransformQW", Transforms.Select(t => t.Qw)),
                F("TransformSX", Transforms.Select(t => t.Sx)),
                F("TransformSY", Transforms.Select(t => t.Sy)),
                F("TransformSZ", Transforms.Select(t => t.Sz)));

            // The GeneratorApplication key written here is the first of the two spellings Read
            // looks for, so a file written by this class reports "Zensaren" as its generator when
            // read back.
            using (var s = zip.CreateEntry("Manifest.json", CompressionLevel.Optimal).Open())
                s.Write(Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["BimOpenSchemaVersion"] = Version,
                    ["GeneratorApplication"] = "Zensaren",
                    ["GeneratorVersion"] = generatorVersion
                }.ToJsonString()));
            // The zip writes its central directory when it is disposed, so that comes before the bytes are taken.
            zip.Dispose();
            // ToArray copies the whole stream whatever its position, so no rewind is needed.
            return buffer.ToArray();
        }

        /// <summary>
        /// Filled only by Intern, mapping each interned string to its index in Strings.
        /// </summary>
        private readonly Dictionary<string, int> stringIndex = new ();
        /// <summary>
        /// Filled only by Descriptor, keyed by the whole row so that equal rows share one index.
        /// </summary>
        private readonly Dictionary<(int Name, int Units, int Group, BosParameterType Type), int> descriptorIndex = new ();
    }
}
