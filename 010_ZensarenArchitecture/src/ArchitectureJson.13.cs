using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using Zensaren.Architecture.Stairs;

namespace Zensaren.Architecture
{
#nullable disable
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, NumberHandling = JsonNumberHandling.AllowReadingFromString, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(JoinerySpec))]
    [JsonSerializable(typeof(JoineryFrame))]
    [JsonSerializable(typeof(JoinerySash))]
    [JsonSerializable(typeof(JoineryProfile))]
    [JsonSerializable(typeof(LintelRule))]
    [JsonSerializable(typeof(LintelProduct))]
    [JsonSerializable(typeof(StairSpec))]
    [JsonSerializable(typeof(CeilingSpec))]
    [JsonSerializable(typeof(SkirtingSpec))]
    [JsonSerializable(typeof(RoomFinishSpec))]
    [JsonSerializable(typeof(UnderStairSpec))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    public partial class ArchitectureJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        public JsonTypeInfo<LintelRule> LintelRule => _LintelRule ?? (_LintelRule = (JsonTypeInfo<LintelRule>)Options.GetTypeInfo(typeof(LintelRule)));

        private JsonTypeInfo<LintelRule> Create_LintelRule(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<LintelRule>(options, out JsonTypeInfo<LintelRule> jsonTypeInfo))
            {
                JsonObjectInfoValues<LintelRule> objectInfo = new JsonObjectInfoValues<LintelRule>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new LintelRule((string)args[0], (double)args[1], (double)args[2], (double?)args[3], (double?)args[4], (double?)args[5], (string)args[6], (int?)args[7], (string)args[8], (LintelProduct)args[9], (LintelReinforcement)args[10], (string)args[11], (bool?)args[12]),
                    PropertyMetadataInitializer = _ => LintelRulePropInit(options),
                    ConstructorParameterMetadataInitializer = LintelRuleCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(LintelRule).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(double), typeof(double), typeof(double?), typeof(double?), typeof(double?), typeof(string), typeof(int?), typeof(string), typeof(LintelProduct), typeof(LintelReinforcement), typeof(string), typeof(bool?) }, null),
                    SerializeHandler = LintelRuleSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LintelRule>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] LintelReinforcementPropInit(JsonSerializerOptions options)
        {
            return
            [
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<LintelBars>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(LintelReinforcement),
                    Converter = null,
                    Getter = static obj => ((LintelReinforcement)obj).Top,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Top",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(LintelReinforcement).GetProperty("Top", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(LintelBars), Type.EmptyTypes, null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<LintelBars>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(LintelReinforcement),
                    Converter = null,
                    Getter = static obj => ((LintelReinforcement)obj).Bottom,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Bottom",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(LintelReinforcement).GetProperty("Bottom", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(LintelBars), Type.EmptyTypes, null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<LintelStirrups>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(LintelReinforcement),
                    Converter = null,
                    Getter = static obj => ((LintelReinforcement)obj).Stirrups,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Stirrups",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(LintelReinforcement).GetProperty("Stirrups", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(LintelStirrups), Type.EmptyTypes, null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(LintelReinforcement),
                    Converter = null,
                    Getter = static obj => ((LintelReinforcement)obj).Cover,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Cover",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(LintelReinforcement).GetProperty("Cover", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double?), Type.EmptyTypes, null),
                }),
            ];
        }

        private void LintelReinforcementSerializeHandler(Utf8JsonWriter writer, LintelReinforcement? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            LintelBars? __value_Top = value.Top;
            if (__value_Top != null)
            {
                writer.WritePropertyName(PropName_top);
                LintelBarsSerializeHandler(writer, __value_Top);
            }

            LintelBars? __value_Bottom = value.Bottom;
            if (__value_Bottom != null)
            {
                writer.WritePropertyName(PropName_bottom);
                LintelBarsSerializeHandler(writer, __value_Bottom);
            }

            LintelStirrups? __value_Stirrups = value.Stirrups;
            if (__value_Stirrups != null)
            {
                writer.WritePropertyName(PropName_stirrups);
                LintelStirrupsSerializeHandler(writer, __value_Stirrups);
            }

            double? __value_Cover = value.Cover;
            if (__value_Cover != null)
            {
                writer.WritePropertyName(PropName_cover);
                JsonSerializer.Serialize(writer, __value_Cover, NullableDouble);
            }

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] LintelReinforcementCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Top",
                ParameterType = typeof(LintelBars),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Bottom",
                ParameterType = typeof(LintelBars),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Stirrups",
                ParameterType = typeof(LintelStirrups),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Cover",
                ParameterType = typeof(double?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };
    }
}
