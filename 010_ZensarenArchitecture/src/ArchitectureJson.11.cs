/*
 * Tells System.Text.Json how to read and write JoinerySill, and how to build the JoinerySpec
 * contract, inside the ArchitectureJson context. For JoinerySill, the property table supplies
 * names and getters. The constructor-parameter table supplies positions and fallback values used
 * when reading. A dedicated write routine emits the object member by member. Every property setter
 * shown throws, so reading reaches the object only through its constructor. The JoinerySpec
 * accessor caches a contract that Create_JoinerySpec builds around a 35-argument constructor,
 * unless the options carry a custom converter for that type.
 */
using System;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable disable annotations

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS8601 // Null reference assignment.

namespace Zensaren.Architecture
{
    /// <summary>
    /// Source generated JsonSerializerContext
    /// </summary>
    public partial class ArchitectureJson : JsonSerializerContext
    {
        /// <summary>
        /// Builds one metadata entry per JoinerySill property, in the order On, Projection,
        /// Thickness, Overhang, Slope, Material. Each entry is bound to the given options, and
        /// JsonPropertyName is null throughout, so the written name comes from PropertyName as
        /// handled by those options.
        /// </summary>
        private static JsonPropertyInfo[] JoinerySillPropInit(JsonSerializerOptions options)
        {
            // The length, six, must equal the number of slots filled below; each index from 0 to 5
            // is assigned exactly once.
            var properties = new JsonPropertyInfo[6];

            // Getter unboxes the object as JoinerySill and reads On. Setter always throws because
            // the property is init-only, so incoming values go through the constructor parameter
            // named On instead. A null Converter leaves bool handling to the options.
            var info0 = new JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySill),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySill)obj).On,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "On",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySill).GetProperty("On", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), Type.EmptyTypes, null),
            };
            // CreatePropertyInfo turns the plain values into a JsonPropertyInfo typed by the
            // entry's generic argument, here bool.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Same shape as info0, but for a double. The getter, PropertyName and the type passed
            // to GetProperty must all name the same property for the entry to be consistent.
            var info1 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySill),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySill)obj).Projection,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Projection",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySill).GetProperty("Projection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySill),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySill)obj).Thickness,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Thickness",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySill).GetProperty("Thickness", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySill),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySill)obj).Overhang,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Overhang",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySill).GetProperty("Overhang", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySill),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySill)obj).Slope,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Slope",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySill).GetProperty("Slope", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Material is the only reference-typed property here, so it alone can be null. The
            // write routine skips it in that case, and the parameter table marks it nullable with
            // a null fallback.
            var info5 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySill),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySill)obj).Material,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Material",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySill).GetProperty("Material", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            // Slots keep the property order listed above, which is also the order the write
            // routine uses.
            return properties;
        }

        /// <summary>
        /// Writes a JoinerySill as a flat JSON object using the PropName_ name fields directly,
        /// without consulting the property entries built above. The order of the calls below fixes
        /// the member order in the output.
        /// </summary>
        private void JoinerySillSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.JoinerySill value)
        {
            // A null reference becomes a JSON null literal rather than an empty object, and
            // nothing else is written for it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // On is written whether true or false. Together with the four numbers, every non-null
            // sill therefore yields at least five members.
            writer.WriteBoolean(PropName_on, value.On);
            // WriteNumber throws for NaN or infinite doubles, so a sill holding a non-finite
            // Projection, Thickness, Overhang or Slope cannot be written through this routine.
            writer.WriteNumber(PropName_projection, value.Projection);
            writer.WriteNumber(PropName_thickness, value.Thickness);
            writer.WriteNumber(PropName_overhang, value.Overhang);
            writer.WriteNumber(PropName_slope, value.Slope);
            {
                // Reading Material once into a local means the null check and the write see the
                // same value.
                var __value = value.Material;
                // A null Material is omitted instead of written as null. A sill with every other
                // value set and Material null produces five members, not six.
                if (__value != null)
                {
                    writer.WriteString(PropName_material, __value);
                }
            }

            // Closes the object opened above; the only early exit is the null case, which never
            // opened one.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the JoinerySill constructor parameters for reading. When the JSON lacks a member,
        /// its parameter takes DefaultValue. For example, an object holding only a Thickness of
        /// 0.05 builds a sill with On true, Projection 0.03, Thickness 0.05, Overhang 0.02, Slope 0
        /// and Material null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] JoinerySillCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Name ties the parameter to the property of the same name, and Position gives its
                // argument slot. Together they must match the constructor's actual signature.
                Name = "On",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false,
            },
            new()
            {
                Name = "Projection",
                ParameterType = typeof(double),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = 0.03D,
                IsNullable = false,
            },
            new()
            {
                Name = "Thickness",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = 0.02D,
                IsNullable = false,
            },
            new()
            {
                Name = "Overhang",
                ParameterType = typeof(double),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = 0.02D,
                IsNullable = false,
            },
            new()
            {
                Name = "Slope",
                ParameterType = typeof(double),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = 0D,
                IsNullable = false,
            },
            new()
            {
                Name = "Material",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract for the given type.
        /// </summary>
        public JsonTypeInfo<global::Zensaren.Architecture.JoinerySpec> JoinerySpec
        {
            // The contract is fetched from Options on first access and kept in _JoinerySpec, so
            // later reads return the same instance. The cast holds because the lookup asks for
            // exactly this type.
            get => _JoinerySpec ??= (JsonTypeInfo<global::Zensaren.Architecture.JoinerySpec>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.JoinerySpec));
        }

        /// <summary>
        /// Produces the JoinerySpec contract for one options instance, either from a registered
        /// custom converter or from the object metadata assembled below.
        /// </summary>
        private JsonTypeInfo<global::Zensaren.Architecture.JoinerySpec> Create_JoinerySpec(JsonSerializerOptions options)
        {
            // When the options hold a custom converter for JoinerySpec, the helper returns a
            // contract built around it. The object metadata in this block is then skipped
            // entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.JoinerySpec>(options, out JsonTypeInfo<global::Zensaren.Architecture.JoinerySpec> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Zensaren.Architecture.JoinerySpec>
                {
                    // ObjectCreator is null, so there is no parameterless path, and reading always
                    // calls the 35-argument constructor. Each args slot is cast to a fixed type,
                    // so slot k must carry the value for position k in JoinerySpecCtorParamInit.
                    // For example, args[15] must be a boxed double or null, or the cast throws
                    // InvalidCastException. The type array in ConstructorAttributeProviderFactory
                    // must list the same 35 types in the same order for GetConstructor to find
                    // this constructor.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.JoinerySpec((string)args[0], (string)args[1], (string)args[2], (double)args[3], (double)args[4], (double)args[5], (global::Zensaren.Architecture.JoineryFrame)args[6], (global::Zensaren.Architecture.JoinerySash)args[7], (double[])args[8], (double[])args[9], (global::Zensaren.Architecture.JoineryPanel[])args[10], (global::Zensaren.Architecture.JoineryBoard)args[11], (double)args[12], (global::Zensaren.Architecture.JoineryColors)args[13], (bool)args[14], (double?)args[15], (global::Zensaren.Architecture.LintelRule)args[16], (global::Zensaren.Architecture.JoineryDetails)args[17], (global::Zensaren.Architecture.JoineryShape)args[18], (global::Zensaren.Architecture.JoineryMuntins)args[19], (global::Zensaren.Architecture.JoineryHardware)args[20], (global::Zensaren.Architecture.JoineryMaterials)args[21], (global::Zensaren.Architecture.JoineryBay)args[22], (global::Zensaren.Architecture.JoineryProfile)args[23], (string)args[24], (global::System.Text.Json.Nodes.JsonObject)args[25], (global::System.Text.Json.Nodes.JsonObject)args[26], (global::Zensaren.Architecture.JoineryPosition)args[27], (global::Zensaren.Architecture.JoineryFrameless)args[28], (double?[])args[29], (double?[])args[30], (global::Zensaren.Architecture.JoineryMeeting)args[31], (global::Zensaren.Architecture.JoineryGarage)args[32], (bool?)args[33], (bool?)args[34]),
                    PropertyMetadataInitializer = _ => JoinerySpecPropInit(options),
                    ConstructorParameterMetadataInitializer = JoinerySpecCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySpec).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new Type[]{typeof(string), typeof(string), typeof(string), typeof(double), typeof(double), typeof(double), typeof(global::Zensaren.Architecture.JoineryFrame), typeof(global::Zensaren.Architecture.JoinerySash), typeof(double[]), typeof(double[]), typeof(global::Zensaren.Architecture.JoineryPanel[]), typeof(global::Zensaren.Architecture.JoineryBoard), typeof(double), typeof(global::Zensaren.Architecture.JoineryColors), typeof(bool), typeof(double?), typeof(global::Zensaren.Architecture.LintelRule), typeof(global::Zensaren.Architecture.JoineryDetails), typeof(global::Zensaren.Architecture.JoineryShape), typeof(global::Zensaren.Architecture.JoineryMuntins), typeof(global::Zensaren.Architecture.JoineryHardware), typeof(global::Zensaren.Architecture.JoineryMaterials), typeof(global::Zensaren.Architecture.JoineryBay), typeof(global::Zensaren.Architecture.JoineryProfile), typeof(string), typeof(global::System.Text.Json.Nodes.JsonObject), typeof(global::System.Text.Json.Nodes.JsonObject), typeof(global::Zensaren.Architecture.JoineryPosition), typeof(global::Zensaren.Architecture.JoineryFrameless), typeof(double?[]), typeof(double?[]), typeof(global::Zensaren.Architecture.JoineryMeeting), typeof(global::Zensaren.Architecture.JoineryGarage), typeof(bool?), typeof(bool?)}, null),
                    SerializeHandler = JoinerySpecSerializeHandler
                };

                // Combines the creator, the property and parameter initializer delegates, and
                // JoinerySpecSerializeHandler into one contract bound to options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null means this type sets no number handling of its own, so the options-wide
                // setting applies.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both branches, so the contract reports this context as its resolver whether
            // or not a custom converter was found.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
