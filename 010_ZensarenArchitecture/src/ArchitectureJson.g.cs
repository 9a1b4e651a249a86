#nullable enable annotations

namespace Zensaren.Architecture;

public partial class ArchitectureJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private void CeilingSpecSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.CeilingSpec? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }


        writer.WriteStartObject();
        {
            var __value_Name = value.Name;
            if (__value_Name is not null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }
        }

        {
            var __value_System = value.System;
            if (__value_System is not null)
            {
                writer.WriteString(PropName_system, __value_System);
            }
        }

        writer.WriteNumber(PropName_tileWidth, value.TileWidth);
        writer.WriteNumber(PropName_tileLength, value.TileLength);
        writer.WriteNumber(PropName_thickness, value.Thickness);
        writer.WriteNumber(PropName_gridWidth, value.GridWidth);
        writer.WriteNumber(PropName_gridDepth, value.GridDepth);
        writer.WriteNumber(PropName_rotation, value.Rotation);
        writer.WriteBoolean(PropName_hangers, value.Hangers);
        writer.WriteNumber(PropName_hangerSpacing, value.HangerSpacing);
        {
            var __value_TileMaterial = value.TileMaterial;
            if (__value_TileMaterial is not null)
            {
                writer.WriteString(PropName_tileMaterial, __value_TileMaterial);
            }
        }

        {
            var __value_GridMaterial = value.GridMaterial;
            if (__value_GridMaterial is not null)
            {
                writer.WriteString(PropName_gridMaterial, __value_GridMaterial);
            }
        }

        {
            var __value_TileColor = value.TileColor;
            if (__value_TileColor is not null)
            {
                writer.WriteString(PropName_tileColor, __value_TileColor);
            }
        }

        {
            var __value_GridColor = value.GridColor;
            if (__value_GridColor is not null)
            {
                writer.WriteString(PropName_gridColor, __value_GridColor);
            }
        }

        {
            var __value_LightColor = value.LightColor;
            if (__value_LightColor is not null)
            {
                writer.WriteString(PropName_lightColor, __value_LightColor);
            }
        }

        {
            var __value_DiffuserColor = value.DiffuserColor;
            if (__value_DiffuserColor is not null)
            {
                writer.WriteString(PropName_diffuserColor, __value_DiffuserColor);
            }
        }

        {
            var __value_Placement = value.Placement;
            if (__value_Placement is not null)
            {
                writer.WriteString(PropName_placement, __value_Placement);
            }
        }

        {
            var __value_Height = value.Height;
            if (__value_Height is not null)
            {
                writer.WritePropertyName(PropName_height);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Height, NullableDouble);
            }
        }

        {
            var __value_Plenum = value.Plenum;
            if (__value_Plenum is not null)
            {
                writer.WritePropertyName(PropName_plenum);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Plenum, NullableDouble);
            }
        }

        writer.WriteNumber(PropName_depth, value.Depth);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CeilingSpecCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "System",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = "grid",
            IsNullable = false,
        },
        new()
        {
            Name = "TileWidth",
            ParameterType = typeof(double),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = 0.6d,
            IsNullable = false,
        },
        new()
        {
            Name = "TileLength",
            ParameterType = typeof(double),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = 0.6d,
            IsNullable = false,
        },
        new()
        {
            Name = "Thickness",
            ParameterType = typeof(double),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = 0.015d,
            IsNullable = false,
        },
        new()
        {
            Name = "GridWidth",
            ParameterType = typeof(double),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = 0.024d,
            IsNullable = false,
        },
        new()
        {
            Name = "GridDepth",
            ParameterType = typeof(double),
            Position = 6,
            HasDefaultValue = true,
            DefaultValue = 0.038d,
            IsNullable = false,
        },
        new()
        {
            Name = "Rotation",
            ParameterType = typeof(double),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = 0d,
            IsNullable = false,
        },
        new()
        {
            Name = "Hangers",
            ParameterType = typeof(bool),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = true,
            IsNullable = false,
        },
        new()
        {
            Name = "HangerSpacing",
            ParameterType = typeof(double),
            Position = 9,
            HasDefaultValue = true,
            DefaultValue = 1.2d,
            IsNullable = false,
        },
        new()
        {
            Name = "TileMaterial",
            ParameterType = typeof(string),
            Position = 10,
            HasDefaultValue = true,
            DefaultValue = "Mineral fibre tile",
            IsNullable = false,
        },
        new()
        {
            Name = "GridMaterial",
            ParameterType = typeof(string),
            Position = 11,
            HasDefaultValue = true,
            DefaultValue = "Steel",
            IsNullable = false,
        },
        new()
        {
            Name = "TileColor",
            ParameterType = typeof(string),
            Position = 12,
            HasDefaultValue = true,
            DefaultValue = "#f1f0ea",
            IsNullable = false,
        },
        new()
        {
            Name = "GridColor",
            ParameterType = typeof(string),
            Position = 13,
            HasDefaultValue = true,
            DefaultValue = "#e4e4e4",
            IsNullable = false,
        },
        new()
        {
            Name = "LightColor",
            ParameterType = typeof(string),
            Position = 14,
            HasDefaultValue = true,
            DefaultValue = "#fffbe6",
            IsNullable = false,
        },
        new()
        {
            Name = "DiffuserColor",
            ParameterType = typeof(string),
            Position = 15,
            HasDefaultValue = true,
            DefaultValue = "#d5d9de",
            IsNullable = false,
        },
        new()
        {
            Name = "Placement",
            ParameterType = typeof(string),
            Position = 16,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Height",
            ParameterType = typeof(double?),
            Position = 17,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Plenum",
            ParameterType = typeof(double?),
            Position = 18,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <inheritdoc/>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishHatch> FinishHatch
    {
        get => _FinishHatch ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishHatch>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.FinishHatch));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishHatch> Create_FinishHatch(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.FinishHatch>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishHatch> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.FinishHatch> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.FinishHatch((string)args[0], (string?)args[1], (double)args[2], (double)args[3], (string?)args[4]),
                PropertyMetadataInitializer = _ => FinishHatchPropInit(options),
                ConstructorParameterMetadataInitializer = FinishHatchCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishHatch).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[]{typeof(string), typeof(string), typeof(double), typeof(double), typeof(string)}, null),
                SerializeHandler = FinishHatchSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zensaren.Architecture.FinishHatch>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FinishHatchPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishHatch),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishHatch)obj).Mode,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Mode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishHatch).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishHatch),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishHatch)obj).Pattern,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Pattern",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishHatch).GetProperty("Pattern", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishHatch),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishHatch)obj).Scale,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Scale",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishHatch).GetProperty("Scale", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishHatch),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishHatch)obj).Angle,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Angle",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishHatch).GetProperty("Angle", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishHatch),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishHatch)obj).Color,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Color",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishHatch).GetProperty("Color", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        return properties;
    }

    private void FinishHatchSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.FinishHatch? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }


        writer.WriteStartObject();
        {
            var __value_Mode = value.Mode;
            if (__value_Mode is not null)
            {
                writer.WriteString(PropName_mode, __value_Mode);
            }
        }

        {
            var __value_Pattern = value.Pattern;
            if (__value_Pattern is not null)
            {
                writer.WriteString(PropName_pattern, __value_Pattern);
            }
        }

        writer.WriteNumber(PropName_scale, value.Scale);
        writer.WriteNumber(PropName_angle, value.Angle);
        {
            var __value_Color = value.Color;
            if (__value_Color is not null)
            {
                writer.WriteString(PropName_color, __value_Color);
            }
        }

        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] FinishHatchCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Mode",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = true,
            DefaultValue = "material",
            IsNullable = false,
        },
        new()
        {
            Name = "Pattern",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new()
        {
            Name = "Scale",
            ParameterType = typeof(double),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = 1d,
            IsNullable = false,
        },
        new()
        {
            Name = "Angle",
            ParameterType = typeof(double),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = 0d,
            IsNullable = false,
        },
        new()
        {
            Name = "Color",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <inheritdoc/>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishLayer> FinishLayer
    {
        get => _FinishLayer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishLayer>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.FinishLayer));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishLayer> Create_FinishLayer(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.FinishLayer>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishLayer> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.FinishLayer> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.FinishLayer((string)args[0], (double)args[1], (global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishPart>?)args[2]),
                PropertyMetadataInitializer = _ => FinishLayerPropInit(options),
                ConstructorParameterMetadataInitializer = FinishLayerCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishLayer).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[]{typeof(string), typeof(double), typeof(global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishPart>)}, null),
                SerializeHandler = FinishLayerSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zensaren.Architecture.FinishLayer>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] FinishLayerPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishLayer),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishLayer)obj).Material,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Material",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishLayer).GetProperty("Material", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishLayer),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishLayer)obj).Thickness,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Thickness",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishLayer).GetProperty("Thickness", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishPart>?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Zensaren.Architecture.FinishLayer),
            Converter = null,
            Getter = static obj => ((global::Zensaren.Architecture.FinishLayer)obj).Parts,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Parts",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.FinishLayer).GetProperty("Parts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishPart>), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        return properties;
    }

    private void FinishLayerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.FinishLayer? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }


        writer.WriteStartObject();
        {
            var __value_Material = value.Material;
            if (__value_Material is not null)
            {
                writer.WriteString(PropName_material, __value_Material);
            }
        }

        writer.WriteNumber(PropName_thickness, value.Thickness);
        {
            var __value_Parts = value.Parts;
            if (__value_Parts is not null)
            {
                writer.WritePropertyName(PropName_parts);
                ListFinishPartSerializeHandler(writer, __value_Parts);
            }
        }

        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] FinishLayerCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Material",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Thickness",
            ParameterType = typeof(double),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Parts",
            ParameterType = typeof(global::System.Collections.Generic.List<global::Zensaren.Architecture.FinishPart>),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <inheritdoc/>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishPart> FinishPart
    {
        get => _FinishPart ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.FinishPart>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.FinishPart));
    }
}
