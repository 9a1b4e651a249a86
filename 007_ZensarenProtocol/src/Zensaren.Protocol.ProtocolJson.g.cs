namespace Zensaren.Protocol
{
    public partial class ProtocolJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FieldDescriptorPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).Key,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Key",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("Key", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).Label,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Label",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("Label", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).Min,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Min",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("Min", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(double?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).Max,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Max",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("Max", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(double?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).Choices,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Choices",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("Choices", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).ReadOnly,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReadOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("ReadOnly", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.FieldDescriptor>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).Columns,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Columns",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("Columns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.FieldDescriptor>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyDictionary<string, string[]>>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Platform.FieldDescriptor),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Platform.FieldDescriptor)obj).ShowIf,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowIf",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FieldDescriptor).GetProperty("ShowIf", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyDictionary<string, string[]>>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

            return properties;
        }
        
        private void FieldDescriptorSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Platform.FieldDescriptor? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var valueKey = value.Key;
            if (valueKey != null)
            {
                writer.WriteString(PropName_key, valueKey);
            }

            var valueLabel = value.Label;
            if (valueLabel != null)
            {
                writer.WriteString(PropName_label, valueLabel);
            }

            var valueKind = value.Kind;
            if (valueKind != null)
            {
                writer.WriteString(PropName_kind, valueKind);
            }

            var valueMin = value.Min;
            if (valueMin != null)
            {
                writer.WritePropertyName(PropName_min);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueMin, NullableDouble);
            }

            var valueMax = value.Max;
            if (valueMax != null)
            {
                writer.WritePropertyName(PropName_max);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueMax, NullableDouble);
            }

            string[]? valueChoices = value.Choices;
            if (valueChoices != null)
            {
                writer.WritePropertyName(PropName_choices);
                StringArraySerializeHandler(writer, valueChoices);
            }

            writer.WriteBoolean(PropName_readOnly, value.ReadOnly);

            global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.FieldDescriptor>? valueColumns = value.Columns;
            if (valueColumns != null)
            {
                writer.WritePropertyName(PropName_columns);
                IReadOnlyListFieldDescriptorSerializeHandler(writer, valueColumns);
            }

            global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyDictionary<string, string[]>>? valueShowIf = value.ShowIf;
            if (valueShowIf != null)
            {
                writer.WritePropertyName(PropName_showIf);
                IReadOnlyListIReadOnlyDictionaryStringStringArraySerializeHandler(writer, valueShowIf);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] FieldDescriptorCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Key",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Label",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                // Workaround for comparison of constant 'number' of type 'System.String' with 'System.Object', which is an error in C# and VB.
                DefaultValue = (global::System.Object)(object)(global::System.String)(object)"number",
                IsNullable = false,
            },
            new()
            {
                Name = "Min",
                ParameterType = typeof(double?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Max",
                ParameterType = typeof(double?),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Choices",
                ParameterType = typeof(string[]),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ReadOnly",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = true,
                // Workaround for comparison of constant 'False' of type 'System.Boolean' with 'System.Object', which is an error in C# and VB.
                DefaultValue = (global::System.Object)(object)(global::System.Boolean)(object)false,
                IsNullable = false,
            },
            new()
            {
                Name = "Columns",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.FieldDescriptor>),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ShowIf",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyDictionary<string, string[]>>),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Platform.FineBodies> FineBodies
        {
            get => _FineBodies ?? (_FineBodies = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Platform.FineBodies>)Options.GetTypeInfo(typeof(global::Zensaren.Platform.FineBodies)));
        }
    
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Platform.FineBodies> Create_FineBodies(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Platform.FineBodies>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Platform.FineBodies> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Platform.FineBodies> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Platform.FineBodies((int)args[0],(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.FineBody>)args[1]) { Vegetation = (string?)args[2]},
                    PropertyMetadataInitializer = _ => FineBodiesPropInit(options),
                    ConstructorParameterMetadataInitializer = FineBodiesCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Platform.FineBodies).GetConstructor(
                        global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null,
                        new global::System.Type[] { typeof(int), typeof(global::System.Collections.Generic.IReadOnlyList<global::Zensaren.Platform.FineBody>) }, null)!,
                    SerializeHandler = FineBodiesSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
