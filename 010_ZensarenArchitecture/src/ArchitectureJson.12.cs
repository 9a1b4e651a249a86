/*
 * Supplies System.Text.Json contract metadata to the ArchitectureJson resolver: a
 * constructor-parameter table for JoineryWindowBox, and full object contracts for LintelBars,
 * LintelProduct and LintelReinforcement. Each public property fetches its type info once through
 * Options and keeps it in a field. Each Create_ method assembles object info from four parts: a
 * constructor delegate, a property initializer, a constructor-parameter initializer and a
 * serialize handler. For LintelBars and LintelProduct, the property setters throw, so deserialized
 * values reach an instance only as constructor arguments ordered by Position. Obsolete-member
 * warnings are disabled for the file.
 */
#pragma warning disable CS0618

namespace Zensaren.Architecture;

#nullable enable annotations

public partial class ArchitectureJson
{
    /// <summary>
    /// Describes nine constructor parameters, positions 0 to 8, and every one has a default. When
    /// JSON carries only "Width": 1.2, the argument array becomes On=false, Width=1.2, Depth=0.2,
    /// Height=0.18, Gap=0, Drop=0.06, Along=0, Material=null and Color set to its default string.
    /// Position must match the order of the constructor's parameters, because the arguments array
    /// is indexed by it.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] JoineryWindowBoxCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Each DefaultValue must box to exactly ParameterType. For that reason the zero
            // defaults are written as 0d rather than 0, since an int would not unbox as a double.
            Name = "On",
            ParameterType = typeof(bool),
            Position = 0,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        },
        new()
        {
            Name = "Width",
            ParameterType = typeof(double?),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Depth",
            ParameterType = typeof(double),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = 0.2,
            IsNullable = false,
        },
        new()
        {
            Name = "Height",
            ParameterType = typeof(double),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = 0.18,
            IsNullable = false,
        },
        new()
        {
            Name = "Gap",
            ParameterType = typeof(double),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = 0d,
            IsNullable = false,
        },
        new()
        {
            Name = "Drop",
            ParameterType = typeof(double),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = 0.06,
            IsNullable = false,
        },
        new()
        {
            Name = "Along",
            ParameterType = typeof(double),
            Position = 6,
            HasDefaultValue = true,
            DefaultValue = 0d,
            IsNullable = false,
        },
        new()
        {
            Name = "Material",
            ParameterType = typeof(string),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Color",
            ParameterType = typeof(string),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = "#8a5a3c",
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelBars> LintelBars
    {
        // The first read resolves the contract through Options and stores it in _LintelBars; every
        // later read returns the stored instance without another lookup. The cast assumes Options
        // hands back the strongly typed info for LintelBars.
        get => _LintelBars ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelBars>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.LintelBars));
    }

    /// <summary>
    /// Builds the contract for LintelBars when the options resolve that type. It ends by tagging
    /// the result with this resolver whichever branch runs.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelBars> Create_LintelBars(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When this call returns true, the type info it produced is used unchanged, and none of
        // the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.LintelBars>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelBars> jsonTypeInfo))
        {
            // ObjectCreator is null and a parameterized creator is given, so every LintelBars is
            // made by the constructor. The lambda unboxes args[0] as int and args[1] as double, so
            // the values at those positions must have exactly those types.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.LintelBars> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.LintelBars>
            {
                // The attribute provider looks up the public or non-public instance constructor
                // taking (int, double). The parameter types listed there must stay in step with
                // the creator lambda and the parameter table.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.LintelBars((int)args[0], (double)args[1]),
                PropertyMetadataInitializer = _ => LintelBarsPropInit(options),
                ConstructorParameterMetadataInitializer = LintelBarsCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelBars).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[]{typeof(int), typeof(double)}, modifiers: null),
                SerializeHandler = LintelBarsSerializeHandler
            };

            // CreateObjectInfo combines the options with the values above. The property and
            // constructor-parameter initializers are handed over as delegates to run later, not on
            // this line.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling leaves number reading and writing to whatever the options
            // specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Records this context as the resolver that produced the info, including when it came from
        // the custom-converter branch.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Returns one entry per serialized property, in a fixed order: Count at index 0, Diameter at
    /// index 1. The array length must equal the number of entries filled in.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LintelBarsPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Sized to two because LintelBars exposes exactly Count and Diameter here.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            // Reads go through the typed Getter. The Setter always throws
            // InvalidOperationException, so a deserialized Count has to arrive through the
            // constructor parameter of the same name.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.LintelBars),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.LintelBars)obj).Count,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Count",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelBars).GetProperty("Count", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // Turns the raw values into a JsonPropertyInfo bound to these options, so name policy and
        // converters from the options apply.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.LintelBars),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.LintelBars)obj).Diameter,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Diameter",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelBars).GetProperty("Diameter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // Diameter follows the same pattern as Count: a getter-only double whose setter throws.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

        return properties;
    }

    /// <summary>
    /// Writes a LintelBars straight to the writer without looking up property metadata. The member
    /// names come from the PropName_count and PropName_diameter fields, not from the PropertyName
    /// values above.
    /// </summary>
    private void LintelBarsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.LintelBars? value)
    {
        // A null reference becomes a JSON null and no object is started, so the writer's nesting
        // stays balanced.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Both numbers are written every time, since int and double cannot be null. Count 4 with
        // Diameter 0.012 produces an object holding those two numbers, in that order.
        writer.WriteStartObject();
        writer.WriteNumber(PropName_count, value.Count);
        writer.WriteNumber(PropName_diameter, value.Diameter);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Neither parameter has a default. If the JSON leaves out Count or Diameter, the value placed
    /// at that position depends on how the options treat missing constructor parameters.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LintelBarsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Name is matched against JSON member names to fill the slot at Position. Renaming the
            // constructor parameter without updating this entry would leave the slot unmatched.
            Name = "Count",
            ParameterType = typeof(int),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Diameter",
            ParameterType = typeof(double),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelProduct> LintelProduct
    {
        // Caches the LintelProduct contract in _LintelProduct after the first lookup through
        // Options, in the same way as the LintelBars property.
        get => _LintelProduct ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelProduct>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.LintelProduct));
    }

    /// <summary>
    /// Builds the LintelProduct contract with the same steps as Create_LintelBars, over five
    /// constructor arguments instead of two.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelProduct> Create_LintelProduct(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.LintelProduct>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelProduct> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.LintelProduct> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.LintelProduct>
            {
                // Casts args[0] through args[4] to string, double, double, double[] and string.
                // The reference-type casts pass null through, while the double unboxing needs a
                // boxed double at positions 1 and 2.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.LintelProduct((string)args[0], (double)args[1], (double)args[2], (double[])args[3], (string)args[4]),
                PropertyMetadataInitializer = _ => LintelProductPropInit(options),
                ConstructorParameterMetadataInitializer = LintelProductCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelProduct).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[]{typeof(string), typeof(double), typeof(double), typeof(double[]), typeof(string)}, modifiers: null),
                SerializeHandler = LintelProductSerializeHandler
            };

            // Combines the options with the five-property, five-parameter description of
            // LintelProduct.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Stamps the resolver on the info from either branch before returning it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Fills five slots, in order: Code, Width, Height, Lengths, Manufacturer. The Getters read the
    /// instance, and every Setter throws, so input arrives only through the constructor.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LintelProductPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length five must match the five slots assigned below.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.LintelProduct),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.LintelProduct)obj).Code,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Code",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelProduct).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // Code is declared as string? in the values but created as string. The two flags that
        // follow then record that Code is not meant to hold null.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Marks Code as non-nullable for both reading and writing. The serializer acts on these
        // flags only when the options ask it to respect nullable annotations.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.LintelProduct),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.LintelProduct)obj).Width,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Width",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelProduct).GetProperty("Width", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.LintelProduct),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.LintelProduct)obj).Height,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Height",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelProduct).GetProperty("Height", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double[]?>
        {
            // Lengths is a double array that is serialized as a nested JSON array. Like Code, it
            // is flagged below as not accepting null.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.LintelProduct),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.LintelProduct)obj).Lengths,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Lengths",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelProduct).GetProperty("Lengths", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // Created as double[], so the options decide which converter handles the array when this
        // metadata path is used.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double[]>(options, info3);
        // Lengths is marked non-nullable for both get and set, mirroring the flags on Code.
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.LintelProduct),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.LintelProduct)obj).Manufacturer,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Manufacturer",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelProduct).GetProperty("Manufacturer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // Manufacturer gets no nullability flags, so its null values are not restricted. This
        // matches its constructor parameter, which defaults to null.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

        return properties;
    }

    /// <summary>
    /// Fast writer for LintelProduct. Width and Height are always written, while Code, Lengths and
    /// Manufacturer are written only when they are not null.
    /// </summary>
    private void LintelProductSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.LintelProduct? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // With Code "A", Width 0.25, Height 0.2 and both Lengths and Manufacturer null, the object
        // holds just three members: code, width and height.
        writer.WriteStartObject();
        {
            // The value is read once into a local so that the null check and the write see the
            // same value.
            var __v = value.Code;
            if (__v != null)
            {
                writer.WriteString(PropName_code, __v);
            }
        }

        // These two doubles have no null case, so they appear in every output object.
        writer.WriteNumber(PropName_width, value.Width);
        writer.WriteNumber(PropName_height, value.Height);
        {
            // When Lengths is null, the whole member is left out rather than written as a JSON
            // null.
            var __v = value.Lengths;
            if (__v != null)
            {
                // The name has to be written first because DoubleArraySerializeHandler writes only
                // the array value.
                writer.WritePropertyName(PropName_lengths);
                DoubleArraySerializeHandler(writer, __v);
            }
        }

        {
            // Manufacturer is omitted when null, matching how Code is handled.
            var __v = value.Manufacturer;
            if (__v != null)
            {
                writer.WriteString(PropName_manufacturer, __v);
            }
        }

        // Closes the object that was opened before Code. Each early skip above happens inside the
        // object, so the start and end calls stay paired.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Only Manufacturer has a default, which is null. The other four parameters rely on the
    /// options' handling of missing constructor arguments when JSON leaves them out.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LintelProductCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Code is marked non-nullable as a parameter, which agrees with the nullability flags
            // set on its property.
            Name = "Code",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Width",
            ParameterType = typeof(double),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Height",
            ParameterType = typeof(double),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Lengths",
            ParameterType = typeof(double[]),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Manufacturer",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelReinforcement> LintelReinforcement
    {
        // Caches the LintelReinforcement contract in _LintelReinforcement after the first lookup
        // through Options.
        get => _LintelReinforcement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelReinforcement>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.LintelReinforcement));
    }

    /// <summary>
    /// Builds the LintelReinforcement contract with the same sequence as the two lintel types
    /// above.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelReinforcement> Create_LintelReinforcement(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When this returns true, the converter-based info is kept and only the resolver tag is
        // added.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.LintelReinforcement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.LintelReinforcement> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.LintelReinforcement> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.LintelReinforcement>
            {
                // Four arguments: two LintelBars, one LintelStirrups and a double?. Every cast
                // accepts null, so a null or absent value in any slot still constructs an
                // instance. The constructor lookup lists typeof(LintelBars) for both bar slots and
                // typeof(double?) for the last.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.LintelReinforcement((global::Zensaren.Architecture.LintelBars?)args[0], (global::Zensaren.Architecture.LintelBars?)args[1], (global::Zensaren.Architecture.LintelStirrups?)args[2], (double?)args[3]),
                PropertyMetadataInitializer = _ => LintelReinforcementPropInit(options),
                ConstructorParameterMetadataInitializer = LintelReinforcementCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.LintelReinforcement).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[]{typeof(global::Zensaren.Architecture.LintelBars), typeof(global::Zensaren.Architecture.LintelBars), typeof(global::Zensaren.Architecture.LintelStirrups), typeof(double?)}, modifiers: null),
                SerializeHandler = LintelReinforcementSerializeHandler
            };

            // Combines the options with this object description, including the
            // LintelReinforcementPropInit delegate.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Marks this resolver as the source of the returned info, whichever branch produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
