namespace Zensaren.Architecture
{
    using System;
    using System.Buffers;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    public partial class ArchitectureJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private void JoineryDetailsSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Architecture.JoineryDetails? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::Zensaren.Architecture.JoineryReveal? reveal = value.Reveal;
            if (reveal != null)
            {
                writer.WritePropertyName(PropName_reveal);
                JoineryRevealSerializeHandler(writer, reveal);
            }
            global::Zensaren.Architecture.JoinerySill? sillInside = value.SillInside;
            if (sillInside != null)
            {
                writer.WritePropertyName(PropName_sillInside);
                JoinerySillSerializeHandler(writer, sillInside);
            }
            global::Zensaren.Architecture.JoinerySill? sillOutside = value.SillOutside;
            if (sillOutside != null)
            {
                writer.WritePropertyName(PropName_sillOutside);
                JoinerySillSerializeHandler(writer, sillOutside);
            }
            global::Zensaren.Architecture.JoinerySurround? surround = value.Surround;
            if (surround != null)
            {
                writer.WritePropertyName(PropName_surround);
                JoinerySurroundSerializeHandler(writer, surround);
            }
            global::Zensaren.Architecture.JoineryThreshold? threshold = value.Threshold;
            if (threshold != null)
            {
                writer.WritePropertyName(PropName_threshold);
                JoineryThresholdSerializeHandler(writer, threshold);
            }
            global::Zensaren.Architecture.JoineryShutters? shutters = value.Shutters;
            if (shutters != null)
            {
                writer.WritePropertyName(PropName_shutters);
                JoineryShuttersSerializeHandler(writer, shutters);
            }
            global::Zensaren.Architecture.JoineryGrille? grille = value.Grille;
            if (grille != null)
            {
                writer.WritePropertyName(PropName_grille);
                JoineryGrilleSerializeHandler(writer, grille);
            }
            global::Zensaren.Architecture.JoineryWindowBox? windowBox = value.WindowBox;
            if (windowBox != null)
            {
                writer.WritePropertyName(PropName_windowBox);
                JoineryWindowBoxSerializeHandler(writer, windowBox);
            }
            global::Zensaren.Architecture.JoineryCanopy? canopy = value.Canopy;
            if (canopy != null)
            {
                writer.WritePropertyName(PropName_canopy);
                JoineryCanopySerializeHandler(writer, canopy);
            }
            global::Zensaren.Architecture.JoineryKeystone? keystone = value.Keystone;
            if (keystone != null)
            {
                writer.WritePropertyName(PropName_keystone);
                JoineryKeystoneSerializeHandler(writer, keystone);
            }
            global::Zensaren.Architecture.JoineryHead? head = value.Head;
            if (head != null)
            {
                writer.WritePropertyName(PropName_head);
                JoineryHeadSerializeHandler(writer, head);
            }
            global::Zensaren.Architecture.JoineryApron? apron = value.Apron;
            if (apron != null)
            {
                writer.WritePropertyName(PropName_apron);
                JoineryApronSerializeHandler(writer, apron);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] JoineryDetailsCtorParamInit() => new JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Reveal",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryReveal),
                    Position = 0,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "SillInside",
                    ParameterType = typeof(global::Zensaren.Architecture.JoinerySill),
                    Position = 1,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "SillOutside",
                    ParameterType = typeof(global::Zensaren.Architecture.JoinerySill),
                    Position = 2,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Surround",
                    ParameterType = typeof(global::Zensaren.Architecture.JoinerySurround),
                    Position = 3,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Threshold",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryThreshold),
                    Position = 4,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Shutters",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryShutters),
                    Position = 5,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Grille",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryGrille),
                    Position = 6,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "WindowBox",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryWindowBox),
                    Position = 7,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Canopy",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryCanopy),
                    Position = 8,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Keystone",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryKeystone),
                    Position = 9,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Head",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryHead),
                    Position = 10,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Apron",
                    ParameterType = typeof(global::Zensaren.Architecture.JoineryApron),
                    Position = 11,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Zensaren.Architecture.JoineryFrame> JoineryFrame
        {
            get => _JoineryFrame ??= (JsonTypeInfo<global::Zensaren.Architecture.JoineryFrame>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.JoineryFrame));
        }

        private JsonTypeInfo<global::Zensaren.Architecture.JoineryFrame> Create_JoineryFrame(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.JoineryFrame>(options, out JsonTypeInfo<global::Zensaren.Architecture.JoineryFrame> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Zensaren.Architecture.JoineryFrame> objectInfo = new()
                {
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.JoineryFrame((double)args[0], (double)args[1], (double)args[2], (double)args[3], (double)args[4]),
                    PropertyMetadataInitializer = _ => JoineryFramePropInit(options),
                    ConstructorParameterMetadataInitializer = JoineryFrameCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryFrame).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, new Type[] { typeof(double), typeof(double), typeof(double), typeof(double), typeof(double) }),
                    SerializeHandler = JoineryFrameSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] JoineryFramePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoineryFrame),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoineryFrame)obj).Depth,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                PropertyName = "Depth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryFrame).GetProperty("Depth", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoineryFrame),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoineryFrame)obj).Width,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryFrame).GetProperty("Width", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoineryFrame),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoineryFrame)obj).Mullion,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                PropertyName = "Mullion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryFrame).GetProperty("Mullion", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoineryFrame),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoineryFrame)obj).Transom,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                PropertyName = "Transom",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryFrame).GetProperty("Transom", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            var info4 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoineryFrame),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoineryFrame)obj).Offset,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                PropertyName = "Offset",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryFrame).GetProperty("Offset", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void JoineryFrameSerializeHandler(Utf8JsonWriter writer, global::Zensaren.Architecture.JoineryFrame? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_depth, value.Depth);
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteNumber(PropName_mullion, value.Mullion);
            writer.WriteNumber(PropName_transom, value.Transom);
            writer.WriteNumber(PropName_offset, value.Offset);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] JoineryFrameCtorParamInit() => new JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Depth",
                    ParameterType = typeof(double),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Width",
                    ParameterType = typeof(double),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Mullion",
                    ParameterType = typeof(double),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Transom",
                    ParameterType = typeof(double),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Offset",
                    ParameterType = typeof(double),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
            };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Zensaren.Architecture.JoineryFrameless> JoineryFrameless
        {
            get => _JoineryFrameless ??= (JsonTypeInfo<global::Zensaren.Architecture.JoineryFrameless>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.JoineryFrameless));
        }

        private JsonTypeInfo<global::Zensaren.Architecture.JoineryFrameless> Create_JoineryFrameless(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.JoineryFrameless>(options, out JsonTypeInfo<global::Zensaren.Architecture.JoineryFrameless> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Zensaren.Architecture.JoineryFrameless> objectInfo = new()
                {
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.JoineryFrameless((string)args[0], (double)args[1], (double)args[2], (double)args[3], (string)args[4], (double)args[5], (string)args[6], (double)args[7]),
                    PropertyMetadataInitializer = _ => JoineryFramelessPropInit(options),
                    ConstructorParameterMetadataInitializer = JoineryFramelessCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryFrameless).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, new Type[] { typeof(string), typeof(double), typeof(double), typeof(double), typeof(string), typeof(double), typeof(string), typeof(double) }),
                    SerializeHandler = JoineryFramelessSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
