#pragma warning disable
namespace Zensaren.Architecture
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;



    /// <summary>
    /// Provides a source generated context for System.Text.Json.
    /// </summary>
    public partial class ArchitectureJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] StairConstructionPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[8];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).Kind,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).Waist,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Waist",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("Waist", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).LandingThickness,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LandingThickness",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("LandingThickness", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).Concrete,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Concrete",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("Concrete", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).LandingBeamWidth,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LandingBeamWidth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("LandingBeamWidth", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).LandingBeamDepth,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LandingBeamDepth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("LandingBeamDepth", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).FootingDepth,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FootingDepth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("FootingDepth", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairConstruction),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairConstruction)obj).FootingWidth,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FootingWidth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairConstruction).GetProperty("FootingWidth", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            return properties;
        }

        private void StairConstructionSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Architecture.Stairs.StairConstruction? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            {
                var typedValue = value.Kind;
                if (typedValue != null)
                {
                    writer.WriteString(PropName_kind, typedValue);
                }
            }

            writer.WriteNumber(PropName_waist, value.Waist);
            writer.WriteNumber(PropName_landingThickness, value.LandingThickness);

            {
                var typedValue = value.Concrete;
                if (typedValue != null)
                {
                    writer.WriteString(PropName_concrete, typedValue);
                }
            }

            {
                var typedValue = value.LandingBeamWidth;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_landingBeamWidth);
                    JsonSerializer.Serialize(writer, typedValue.Value, NullableDouble);
                }
            }

            {
                var typedValue = value.LandingBeamDepth;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_landingBeamDepth);
                    JsonSerializer.Serialize(writer, typedValue.Value, NullableDouble);
                }
            }

            {
                var typedValue = value.FootingDepth;
                if (typedValue != null)
                {
                    writer.WritePropertyName(PropName_footingDepth);
                    JsonSerializer.Serialize(writer, typedValue.Value, NullableDouble);
                }
            }

            writer.WriteNumber(PropName_footingWidth, value.FootingWidth);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] StairConstructionCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Waist",
                ParameterType = typeof(double),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "LandingThickness",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Concrete",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "LandingBeamWidth",
                ParameterType = typeof(double?),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "LandingBeamDepth",
                ParameterType = typeof(double?),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FootingDepth",
                ParameterType = typeof(double?),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "FootingWidth",
                ParameterType = typeof(double),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = 0.3,
                IsNullable = false,
            }
        };

        public JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairFinish> StairFinish
        {
            get => _StairFinish ??= (JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairFinish>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.Stairs.StairFinish));
        }
        private JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairFinish> Create_StairFinish(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.Stairs.StairFinish>(options, out JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairFinish> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Zensaren.Architecture.Stairs.StairFinish>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.Stairs.StairFinish((double)args[0], (string)args[1], (double)args[2]),
                    PropertyMetadataInitializer = _ => StairFinishPropInit(options),
                    ConstructorParameterMetadataInitializer = StairFinishCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairFinish).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(double), typeof(string), typeof(double) }, null),
                    SerializeHandler = StairFinishSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Zensaren.Architecture.Stairs.StairFinish>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] StairFinishPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairFinish),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairFinish)obj).TreadThickness,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TreadThickness",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairFinish).GetProperty("TreadThickness", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairFinish),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairFinish)obj).TreadMaterial,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TreadMaterial",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairFinish).GetProperty("TreadMaterial", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.Stairs.StairFinish),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.Stairs.StairFinish)obj).Nosing,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Nosing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.Stairs.StairFinish).GetProperty("Nosing", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double), global::System.Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            return properties;
        }

        private void StairFinishSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Architecture.Stairs.StairFinish? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_treadThickness, value.TreadThickness);

            {
                var typedValue = value.TreadMaterial;
                if (typedValue != null)
                {
                    writer.WriteString(PropName_treadMaterial, typedValue);
                }
            }

            writer.WriteNumber(PropName_nosing, value.Nosing);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] StairFinishCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "TreadThickness",
                ParameterType = typeof(double),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "TreadMaterial",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Nosing",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        public JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairPlanSymbols> StairPlanSymbols
        {
            get => _StairPlanSymbols ??= (JsonTypeInfo<global::Zensaren.Architecture.Stairs.StairPlanSymbols>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.Stairs.StairPlanSymbols));
        }
    }
}
