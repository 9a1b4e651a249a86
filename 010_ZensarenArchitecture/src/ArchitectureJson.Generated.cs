/*
 * Provides System.Text.Json source-generated metadata and fast-path writers for RoomFinishSpec,
 * SkirtingSpec and StairConstruction, as part of the partial ArchitectureJson context. Each type
 * gets a public property that lazily caches its JsonTypeInfo by asking Options. Options then calls
 * back into the matching Create_ method, which builds object metadata unless a runtime custom
 * converter takes over. That metadata ties together a property initializer, constructor parameter
 * metadata and a serialize handler that writes straight to a Utf8JsonWriter. Deserialization
 * builds instances only through parameterized constructors, with the parameter metadata supplying
 * defaults for absent JSON properties.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Zensaren.Architecture;
using Zensaren.Architecture.Stairs;

namespace Zensaren.Architecture
{
    public partial class ArchitectureJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one RoomFinishSpec as a JSON object with its keys in a fixed order. Nested values
        /// are handed to the handlers for lists of FinishLayer, FinishSlab and FinishHatch, or to
        /// JsonSerializer with nullable metadata. Each nested handler is called right after its
        /// property name, so it must write exactly one JSON value.
        /// </summary>
        private void RoomFinishSpecSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Architecture.RoomFinishSpec? value)
        {
            // A null spec becomes the JSON literal null rather than an empty object, so this
            // handler also serves null values nested inside other objects.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Reference-typed and nullable members are left out entirely when null instead of
            // being written as JSON null. For example, a spec whose Walls is null produces no
            // walls key at all.
            var __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }
            var __value_Floor = value.Floor;
            if (__value_Floor != null)
            {
                // The property name is written before the handler runs, so the list handler only
                // has to produce the array value that follows the key.
                writer.WritePropertyName(PropName_floor);
                this.ListFinishLayerSerializeHandler(writer, __value_Floor);
            }

            var __value_Walls = value.Walls;
            if (__value_Walls != null)
            {
                writer.WritePropertyName(PropName_walls);
                this.ListFinishLayerSerializeHandler(writer, __value_Walls);
            }

            var __value_Ceiling = value.Ceiling;
            if (__value_Ceiling != null)
            {
                writer.WritePropertyName(PropName_ceiling);
                this.ListFinishLayerSerializeHandler(writer, __value_Ceiling);
            }

            var __value_WallHeight = value.WallHeight;
            if (__value_WallHeight != null)
            {
                writer.WritePropertyName(PropName_wallHeight);
                // WallHeight is a double?, so it goes through JsonSerializer with the
                // NullableDouble metadata rather than WriteNumber. The null check above means only
                // a present value ever reaches it.
                JsonSerializer.Serialize(writer, __value_WallHeight, NullableDouble);
            }

            var __value_Skirting = value.Skirting;
            if (__value_Skirting != null)
            {
                writer.WriteString(PropName_skirting, __value_Skirting);
            }

            // Thresholds is a plain bool, so it is written on every call with no null check.
            // Serialized output therefore always contains a thresholds key, even when it holds the
            // constructor default of true.
            writer.WriteBoolean(PropName_thresholds, value.Thresholds);

            var __value_Slab = value.Slab;
            if (__value_Slab != null)
            {
                writer.WritePropertyName(PropName_slab);
                // The slab is delegated to FinishSlabSerializeHandler, which writes the nested
                // object under the slab key.
                this.FinishSlabSerializeHandler(writer, __value_Slab);
            }

            var __value_FloorHatch = value.FloorHatch;
            if (__value_FloorHatch != null)
            {
                writer.WritePropertyName(PropName_floorHatch);
                // The floor and ceiling hatches share FinishHatchSerializeHandler; only the
                // property name written before each call differs.
                this.FinishHatchSerializeHandler(writer, __value_FloorHatch);
            }

            var __value_CeilingHatch = value.CeilingHatch;
            if (__value_CeilingHatch != null)
            {
                writer.WritePropertyName(PropName_ceilingHatch);
                this.FinishHatchSerializeHandler(writer, __value_CeilingHatch);
            }

            var __value_PartTypes = value.PartTypes;
            if (__value_PartTypes != null)
            {
                writer.WritePropertyName(PropName_partTypes);
                // PartTypes is a bool? and is serialized through the NullableBoolean metadata, the
                // same way as WallHeight. It is written only when it has a value.
                JsonSerializer.Serialize(writer, __value_PartTypes, NullableBoolean);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the eleven RoomFinishSpec constructor parameters. Position is the index into
        /// the argument array that the parameterized constructor creator receives. Name is the one
        /// parameter without a default. Thresholds defaults to true and every other parameter to
        /// null. So reading {"name":"Hall"} yields Thresholds true with Floor, Walls, Ceiling, Slab
        /// and both hatches null.
        /// </summary>
        private static JsonParameterInfoValues[] RoomFinishSpecCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // HasDefaultValue is false here, so no fallback value is recorded for Name when
                // the JSON lacks it.
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Floor",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishLayer>),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Walls",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishLayer>),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Ceiling",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishLayer>),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "WallHeight",
                ParameterType = typeof(double? ),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Skirting",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Thresholds",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Slab",
                ParameterType = typeof(global::Zensaren.Architecture.FinishSlab),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FloorHatch",
                ParameterType = typeof(global::Zensaren.Architecture.FinishHatch),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "CeilingHatch",
                ParameterType = typeof(global::Zensaren.Architecture.FinishHatch),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "PartTypes",
                ParameterType = typeof(bool? ),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Zensaren.Architecture.SkirtingSpec> SkirtingSpec
        {
            // The first read asks Options for the metadata and stores it in _SkirtingSpec; later
            // reads return the stored instance. The cast relies on Options resolving SkirtingSpec
            // to a JsonTypeInfo of that exact type.
            get => _SkirtingSpec ??= (JsonTypeInfo<global::Zensaren.Architecture.SkirtingSpec>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.SkirtingSpec));
        }

        /// <summary>
        /// Builds SkirtingSpec metadata for the given options and is reached through Options rather
        /// than called directly. Both exit paths tag the result with this context as its
        /// originating resolver.
        /// </summary>
        private JsonTypeInfo<global::Zensaren.Architecture.SkirtingSpec> Create_SkirtingSpec(JsonSerializerOptions options)
        {
            // When the options carry a custom converter for SkirtingSpec, that converter's type
            // info is returned and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.SkirtingSpec>(options, out JsonTypeInfo<global::Zensaren.Architecture.SkirtingSpec> typeInfo))
            {
                // ObjectCreator is null, so instances are created only through the six-argument
                // constructor. Each args slot is cast to the type of its position: slots 2 and 3
                // to double, the rest to string.
                JsonObjectInfoValues<global::Zensaren.Architecture.SkirtingSpec> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.SkirtingSpec((string)args[0], (string)args[1], (double)args[2], (double)args[3], (string)args[4], (string)args[5]),
                    PropertyMetadataInitializer = _ => SkirtingSpecPropInit(options),
                    ConstructorParameterMetadataInitializer = SkirtingSpecCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.SkirtingSpec).GetConstructor( global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(string), typeof(double), typeof(double), typeof(string), typeof(string) }, null),
                    SerializeHandler = SkirtingSpecSerializeHandler,
                };

                // CreateObjectInfo combines the creator, the property and parameter initializers
                // and the fast-path handler into one contract for these options.
                typeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null NumberHandling sets no override at the type level, so number handling is
                // left to the options or the property.
                typeInfo.NumberHandling = null;
            }

            // Set on both paths, including the converter path, so the metadata always reports this
            // context as its source.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }

        /// <summary>
        /// Builds six property descriptors in the order Name, Profile, Height, Thickness, Material,
        /// Color. Every setter throws because the properties are init-only. Values therefore reach
        /// a SkirtingSpec during deserialization only through its constructor.
        /// </summary>
        private static JsonPropertyInfo[] SkirtingSpecPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[6];

            var info0Values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.SkirtingSpec),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.SkirtingSpec)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.SkirtingSpec).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // The Getter casts the boxed object to SkirtingSpec. This metadata must only be used
            // with SkirtingSpec instances, or the cast fails.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0Values);
            // Marks the string as non-nullable for reading and writing. This is the flag
            // System.Text.Json checks when nullable annotations are respected.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1Values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.SkirtingSpec),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.SkirtingSpec)obj).Profile,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Profile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.SkirtingSpec).GetProperty("Profile", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1Values);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2Values = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.SkirtingSpec),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.SkirtingSpec)obj).Height,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Height",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.SkirtingSpec).GetProperty("Height", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Height is a double, a value type, so no nullability flags are set on it.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<double>(options, info2Values);

            var info3Values = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.SkirtingSpec),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.SkirtingSpec)obj).Thickness,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Thickness",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.SkirtingSpec).GetProperty("Thickness", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Thickness is a non-nullable double like Height, so it also gets no nullability
            // flags.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<double>(options, info3Values);

            var info4Values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.SkirtingSpec),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.SkirtingSpec)obj).Material,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Material",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.SkirtingSpec).GetProperty("Material", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Material, like Name, Profile and Color, is flagged non-nullable in both directions.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4Values);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5Values = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.SkirtingSpec),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.SkirtingSpec)obj).Color,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Color",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.SkirtingSpec).GetProperty("Color", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Color is the last of the six slots; the array length of six must match the number of
            // descriptors filled.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5Values);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // The array order sets the property order the metadata-based path uses. The handler
            // below writes the same order directly.
            return properties;
        }

        /// <summary>
        /// Writes one SkirtingSpec without going through the property metadata. Null strings are
        /// skipped, and Height and Thickness are always written. A spec built from defaults yields
        /// name, profile bevelled, height 0.08, thickness 0.012, material MDF and color #f2efe8.
        /// </summary>
        private void SkirtingSpecSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Architecture.SkirtingSpec? value)
        {
            // A null skirting spec is written as the JSON literal null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            var __value_Profile = value.Profile;
            if (__value_Profile != null)
            {
                writer.WriteString(PropName_profile, __value_Profile);
            }

            // Both doubles are written unconditionally. Utf8JsonWriter rejects NaN and infinities
            // here with an exception instead of writing them.
            writer.WriteNumber(PropName_height, value.Height);
            writer.WriteNumber(PropName_thickness, value.Thickness);

            var __value_Material = value.Material;
            if (__value_Material != null)
            {
                writer.WriteString(PropName_material, __value_Material);
            }

            var __value_Color = value.Color;
            if (__value_Color != null)
            {
                writer.WriteString(PropName_color, __value_Color);
            }

            // Closes the object opened above; each WriteStartObject path must reach this call to
            // keep the writer balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor parameter metadata used when reading JSON into a SkirtingSpec. A missing key
        /// takes the DefaultValue recorded here. For example, {"name":"S1","height":0.1} yields
        /// Profile "bevelled", Height 0.1, Thickness 0.012, Material "MDF" and Color "#f2efe8".
        /// </summary>
        private static JsonParameterInfoValues[] SkirtingSpecCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Position 0, with no default, lines up with args[0], which the constructor
                // creator casts to string.
                Name = "Name",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Profile",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = "bevelled",
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Height",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = 0.08,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Thickness",
                ParameterType = typeof(double),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = 0.012,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Material",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = "MDF",
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Color",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = "#f2efe8",
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairConstruction> StairConstruction
        {
            // Caches StairConstruction metadata on first access, in the same way as the
            // SkirtingSpec property above.
            get => _StairConstruction ??= (JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairConstruction>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.Stairs.StairConstruction));
        }

        /// <summary>
        /// Builds StairConstruction metadata in the same shape as Create_SkirtingSpec. Only the
        /// constructor signature and the referenced initializers and handler differ.
        /// </summary>
        private JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairConstruction> Create_StairConstruction(JsonSerializerOptions options)
        {
            // A custom converter registered for StairConstruction in the options skips the object
            // metadata entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.Stairs.StairConstruction>(options, out JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairConstruction> typeInfo))
            {
                // Instances come only from the eight-argument constructor. Slots 1, 2 and 7 are
                // cast to double, slots 4 to 6 to double? and so may be null, and slots 0 and 3 to
                // string. The property and parameter metadata come from StairConstructionPropInit
                // and StairConstructionCtorParamInit.
                JsonObjectInfoValues<global::Zensaren.Architecture.Stairs.StairConstruction> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.Stairs.StairConstruction((string)args[0], (double)args[1], (double)args[2], (string)args[3], (double? )args[4], (double? )args[5], (double? )args[6], (double)args[7]),
                    PropertyMetadataInitializer = _ => StairConstructionPropInit(options),
                    ConstructorParameterMetadataInitializer = StairConstructionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetConstructor( global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(string), typeof(double), typeof(double), typeof(string), typeof(double? ), typeof(double? ), typeof(double? ), typeof(double) }, null),
                    SerializeHandler = StairConstructionSerializeHandler,
                };

                // Combines the pieces above into the object contract for these options.
                typeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                typeInfo.NumberHandling = null;
            }

            // Tags the metadata from either path with this context before returning it to Options.
            typeInfo.OriginatingResolver = this;
            return typeInfo;
        }
    }
}
