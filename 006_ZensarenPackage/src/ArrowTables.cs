using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Package;

/// <summary>
/// Building elements and relations as Arrow tables. Each element attribute becomes its own column (named «attr:»
/// + name) with a kind derived from its values; the column metadata holds «zensaren.kind» (Number/Text/Bool/Numbers/Json)
/// for each of them. Relations keep their attributes as JSON text in one column. A cell of a «Json» column holding the
/// JSON token «null» decodes back to «Present null»; a null cell means the attribute is missing.
/// </summary>
public static class ArrowTables
{
    /// <summary>A prefix of a column name. Element attributes get their own columns, identified by the "attr:" prefix.</summary>
    private const string AttrPrefix = "attr:";

    /// <summary>
    /// A key in the metadata of an attribute column with its kind. A «Text» value is written raw without
    /// quotes, so <c>"5"</c> and <c>5</c> could not be told apart; the key sets the decoding type instead.
    /// </summary>
    private const string KindKey = "zensaren.kind";

    /// <summary>The way «Present null» is written into a «Json» column; a missing attribute is a null cell.</summary>
    private const string PresentNull = "null";

    // -----------------------------------------------------------------------
    // Elements

    public static byte[] WriteEntities(IReadOnlyList<Entity> rows, Func<string, int> orderOf)
    {
        // The attribute names in the schema - a sorted union, so the column order does not depend on the order of the elements.
        var names = rows.SelectMany(e => e.Attrs.Select(kv => kv.Key)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

        var fields = new List<Field> { new("id", StringType.Default, false), new("class", StringType.Default, false), new("name", StringType.Default, false), new("predefinedType", StringType.Default, true), new("order", Int32Type.Default, false) };
        var arrays = new List<IArrowArray> { Strings(rows.Select(e => e.Id)), Strings(rows.Select(e => e.Class)), Strings(rows.Select(e => e.Name)),
            Strings(rows.Select(e => e.PredefinedType)), Ints(rows.Select(e => orderOf(e.Id))) };
        foreach (var key in names)
        {
            var values = rows.Select(e => e.Attrs[key]).ToList(); // a missing attribute gives null.
            // A «Present null» value is indistinguishable from a missing one in the values list,
            // so it is detected here and forces the whole column to «Json», where the two can be
            // written differently.
            var asNull = rows.Any(e => e.Attrs.TryGetPropertyValue(key, out var v) && v is null); // «Present null» among the values - a «Json» column with the token «null».
            var kind = asNull ? Kind.Json : KindOf(values);
            fields.Add(new Field(AttrPrefix + key, TypeOf(kind), true, new Dictionary<string, string> { [KindKey] = kind.ToString() }));
            // In this branch a missing attribute stays a null cell and a «Present null» becomes
            // the text «null»; other values are written as their JSON text.
            arrays.Add(asNull ? Strings(rows.Select(e => e.Attrs.TryGetPropertyValue(key, out var v) ? v?.ToJsonString(Json.Options) ?? PresentNull : null)) : Column(kind, values));
        }
        return Write(new Schema(fields, null), arrays, rows.Count);
    }

    /// <summary>The kind of an attribute column from its metadata; a column without it is read as «Json».</summary>
    private static Kind KindOf(string? text, string column) =>
        text is null
            ? Kind.Json
            : text is { Length: > 0 } && !char.IsDigit(text[0]) && Enum.TryParse<Kind>(text, out var kind) && Enum.IsDefined(kind)
                ? kind
                : throw new InvalidDataException($"The project was saved by a newer Zensaren (column {column} holds values of kind „{text}”); update Zensaren to open it.");

    public static List<(Entity Entity, int Order)> ReadEntities(byte[] bytes)
    {
        var result = new List<(Entity Entity, int Order)>();
        foreach (var batch in Read(bytes))
        {
            var id = (StringArray)batch.Column("id");
            var type = (StringArray)batch.Column("class");
            var name = (StringArray)batch.Column("name");
            var predefinedType = (StringArray)batch.Column("predefinedType");
            var order = (Int32Array)batch.Column("order");
            // Columns are found by their «attr:» prefix rather than by position, and the prefix is
            // stripped to recover the attribute name.
            var columns = batch.Schema.FieldsList.Select((f, i) => (f, i)).Where(x => x.f.Name.StartsWith(AttrPrefix, StringComparison.Ordinal))
                .Select(x => (Name: x.f.Name[AttrPrefix.Length..], Kind: KindOf(x.f.Metadata?.GetValueOrDefault(KindKey), x.f.Name), Array: batch.Column(x.i))).ToList();
            for (var row = 0; row < batch.Length; row++)
            {
                var obj = new JsonObject();
                foreach (var (attrName, kind, array) in columns)
                {
                    var value = Value(kind, array, row);
                    if (value is not null) obj[attrName] = value;
                    else if (kind == Kind.Json && !array.IsNull(row) && ((StringArray)array).GetString(row) == PresentNull) obj[attrName] = null;
                }
                // A null «name» cell reads as an empty string, while a null «predefinedType» stays
                // null.
                result.Add((new Entity(id.GetString(row), type.GetString(row), name.GetString(row) ?? "", obj, predefinedType.IsNull(row) ? null : predefinedType.GetString(row)), order.GetValue(row)!.Value));
            }
        }
        return result;
    }

    // -----------------------------------------------------------------------
    // Relations

    public static byte[] WriteRelations(IReadOnlyList<Relation> rows, Func<string, int> orderOf)
    {
        var related = new ListArray.Builder(StringType.Default);
        var values = (StringArray.Builder)related.ValueBuilder;
        foreach (var r in rows)
        {
            // Each relation opens a new list entry even when it has no related ids, so the rows
            // stay aligned with the other columns and an empty list reads back as empty.
            related.Append();
            foreach (var s in r.Related) values.Append(s);
        }

        var schema = new Schema([
            new Field("id", StringType.Default, false), new Field("class", StringType.Default, false),
            new Field("relating", StringType.Default, false), new Field("related", new ListType(StringType.Default), false),
            new Field("attrs", StringType.Default, true), new Field("order", Int32Type.Default, false)], null);
        // «related» is a column of lists of text; «attrs» holds the attributes as JSON text.
        var arrays = new IArrowArray[] { Strings(rows.Select(r => r.Id)), Strings(rows.Select(r => r.Class)), Strings(rows.Select(r => r.Relating)),
            related.Build(), Strings(rows.Select(r => r.Attrs?.ToJsonString(Json.Options))), Ints(rows.Select(r => orderOf(r.Id))) };
        return Write(schema, arrays, rows.Count);
    }

    public static List<(Relation Relation, int Order)> ReadRelations(byte[] bytes)
    {
        var result = new List<(Relation Relation, int Order)>();
        foreach (var batch in Read(bytes))
        {
            var id = (StringArray)batch.Column("id");
            var type = (StringArray)batch.Column("class");
            var relating = (StringArray)batch.Column("relating");
            var related = (ListArray)batch.Column("related");
            var attrs = (StringArray)batch.Column("attrs");
            var order = (Int32Array)batch.Column("order");
            for (var row = 0; row < batch.Length; row++)
            {
                // The slice holds only this row's related ids, so its indices start at zero for
                // every row.
                var slice = (StringArray)related.GetSlicedValues(row);
                var list = Enumerable.Range(0, slice.Length).Select(i => slice.GetString(i)).ToList();
                // A cell that does not parse to a JSON object, such as a bare array, gives null
                // attributes.
                var obj = attrs.IsNull(row) ? null : JsonNode.Parse(attrs.GetString(row)) as JsonObject;
                result.Add((new Relation(id.GetString(row), type.GetString(row), relating.GetString(row), list, obj), order.GetValue(row)!.Value));
            }
        }
        return result;
    }

    // -----------------------------------------------------------------------
    // Attribute columns

    private static Kind KindOf(IReadOnlyList<JsonNode?> values)
    {
        var present = values.Where(v => v is not null).ToList();
        // A column whose values are all missing is written as «Json» text with null cells.
        if (present.Count == 0) return Kind.Json;
        // The kind checks run in this order on the present values only; one value of another
        // shape, for example a single string among numbers, moves the column to «Json».
        if (present.All(v => v is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.Number)) return Kind.Number;
        if (present.All(v => v is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.String)) return Kind.Text;
        if (present.All(v => v is JsonValue value && value.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)) return Kind.Bool;
        if (present.All(v => v is JsonArray a && a.All(n => n is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.Number))) return Kind.Numbers;
        return Kind.Json;
    }

    private static IArrowType TypeOf(Kind k) => k switch { Kind.Number => DoubleType.Default, Kind.Bool => BooleanType.Default, Kind.Numbers => new ListType(DoubleType.Default), _ => StringType.Default };

    private static IArrowArray Column(Kind kind, IReadOnlyList<JsonNode?> values)
    {
        switch (kind)
        {
            case Kind.Number:
                var num = new DoubleArray.Builder();
                // Only a null value is appended as a null cell here, because the kind was chosen
                // from the non-null values alone.
                foreach (var v in values) { if (v is null) num.AppendNull(); else num.Append(Json.Number(v)!.Value); }
                return num.Build();
            case Kind.Bool:
                var bools = new BooleanArray.Builder();
                foreach (var v in values) { if (v is null) bools.AppendNull(); else bools.Append(v.GetValue<bool>()); }
                return bools.Build();
            case Kind.Numbers:
                var list = new ListArray.Builder(DoubleType.Default);
                var inner = (DoubleArray.Builder)list.ValueBuilder;
                // A row whose attribute is missing gets a null list, which is kept apart from an
                // empty array: Append with no items gives an empty list that reads back as [].
                foreach (var v in values) { if (v is not JsonArray arr) list.AppendNull(); else { list.Append(); foreach (var item in arr) inner.Append(Json.Number(item)!.Value); } }
                return list.Build();
            case Kind.Text:
                return Strings(values.Select(v => v?.GetValue<string>()));
            default: // any other JSON, written as text.
                return Strings(values.Select(v => v?.ToJsonString(Json.Options)));
        }
    }

    private static JsonNode? Value(Kind kind, IArrowArray array, int row)
    {
        if (array.IsNull(row)) return null;
        switch (kind)
        {
            // A number written from JSON always reads back as a double, so an integer 5 is
            // returned as 5.0.
            case Kind.Number: return JsonValue.Create(((DoubleArray)array).GetValue(row)!.Value);
            case Kind.Bool: return JsonValue.Create(((BooleanArray)array).GetValue(row)!.Value);
            case Kind.Numbers:
                var items = (DoubleArray)((ListArray)array).GetSlicedValues(row);
                var a = new JsonArray();
                // Items are appended in the same order they were written, so a list such as [1,
                // 2.5] comes back as [1, 2.5], each number read as a double.
                for (var i = 0; i < items.Length; i++) a.Add((JsonNode)items.GetValue(i)!.Value);
                return a;
            case Kind.Text:
                // The stored text is unquoted, so it is wrapped back into a JSON string rather
                // than parsed; "5" stays a string.
                return JsonValue.Create(((StringArray)array).GetString(row));
            default:
                return JsonNode.Parse(((StringArray)array).GetString(row));
        }
    }

    // -----------------------------------------------------------------------

    private static Int32Array Ints(IEnumerable<int> values)
    {
        var b = new Int32Array.Builder();
        foreach (var v in values) b.Append(v);
        return b.Build();
    }

    private static StringArray Strings(IEnumerable<string?> values)
    {
        var b = new StringArray.Builder();
        foreach (var v in values) { if (v is null) b.AppendNull(); else b.Append(v); }
        return b.Build();
    }

    private static byte[] Write(Schema schema, IReadOnlyList<IArrowArray> arrays, int length)
    {
        using var stream = new MemoryStream();
        // With the third argument true the writer leaves the stream open, so ToArray can still
        // read it afterwards.
        using (var writer = new ArrowFileWriter(stream, schema, true))
        {
            // All rows go into one record batch; the readers still walk every batch they find.
            writer.WriteRecordBatch(new RecordBatch(schema, arrays, length));
            writer.WriteEnd();
        }
        // The stream is copied after the writer is disposed, so the file footer written by
        // WriteEnd is included.
        return stream.ToArray();
    }

    private static IEnumerable<RecordBatch> Read(byte[] bytes)
    {
        // The reader is disposed only once the enumeration ends, so callers have to finish or
        // dispose the sequence.
        using var reader = new ArrowFileReader(new MemoryStream(bytes));
        RecordBatch? b;
        while ((b = reader.ReadNextRecordBatch()) is not null) yield return b;
    }

    /// <summary>The kind of an attribute column, stored by name under «zensaren.kind».</summary>
    private enum Kind
    {
        Number,
        Text,
        Bool,
        Numbers,
        Json,
    }
}
