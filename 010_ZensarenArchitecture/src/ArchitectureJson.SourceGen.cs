#pragma warning disable CS0162
namespace Zensaren.Architecture
{
    public partial class ArchitectureJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Writes one JoinerySpec as a JSON object. When a reference-typed member is null, it is
        /// left out entirely rather than written as JSON null. Plain double and bool members are
        /// always written. Nullable value members appear only when they hold a value. For nested
        /// objects and arrays, the property name is written here and the matching handler writes
        /// only the value. Example: a spec with Width 0.9, Frame null and ThermalTransmittance null
        /// gets a width member holding 0.9, and no member at all for Frame or ThermalTransmittance.
        /// </summary>
        private void JoinerySpecSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.JoinerySpec value)
        {
            // A null spec is written as the JSON null literal, and no object is opened, so nothing
            // is left to close.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Kind, Name and Mark are skipped when null, so a reader sees the member missing
            // rather than null. Each is read once into a local, so the test and the write use the
            // same value.
            string? __value_Kind = value.Kind;
            if (__value_Kind != null)
            {
                writer.WriteString(PropName_kind, __value_Kind);
            }

            // Name follows the same omit-when-null rule as Kind.
            string? __value_Name = value.Name;
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            string? __value_Mark = value.Mark;
            if (__value_Mark != null)
            {
                writer.WriteString(PropName_mark, __value_Mark);
            }

            // Width, Height and SillHeight are plain doubles with no null state to test, so they
            // are written on every call, zero included.
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteNumber(PropName_height, value.Height);
            writer.WriteNumber(PropName_sillHeight, value.SillHeight);
            global::Zensaren.Architecture.JoineryFrame? __value_Frame = value.Frame;
            if (__value_Frame != null)
            {
                // The null check above already skips a missing Frame, so the nested handler's own
                // null branch is never reached from this path.
                writer.WritePropertyName(PropName_frame);
                this.JoineryFrameSerializeHandler(writer, __value_Frame);
            }

            // Sash follows the same pattern as Frame: first the name, then the value from its own
            // handler.
            global::Zensaren.Architecture.JoinerySash? __value_Sash = value.Sash;
            if (__value_Sash != null)
            {
                writer.WritePropertyName(PropName_sash);
                this.JoinerySashSerializeHandler(writer, __value_Sash);
            }

            // Columns and Rows share one double-array handler. An empty array passes the null
            // check and is written as an empty array, while a null array is left out.
            double[]? __value_Columns = value.Columns;
            if (__value_Columns != null)
            {
                writer.WritePropertyName(PropName_columns);
                this.DoubleArraySerializeHandler(writer, __value_Columns);
            }

            double[]? __value_Rows = value.Rows;
            if (__value_Rows != null)
            {
                writer.WritePropertyName(PropName_rows);
                this.DoubleArraySerializeHandler(writer, __value_Rows);
            }

            // Panels is an array of nested objects, written by its own array handler. A null array
            // is omitted, as the other arrays are.
            global::Zensaren.Architecture.JoineryPanel[]? __value_Panels = value.Panels;
            if (__value_Panels != null)
            {
                writer.WritePropertyName(PropName_panels);
                this.JoineryPanelArraySerializeHandler(writer, __value_Panels);
            }

            global::Zensaren.Architecture.JoineryBoard? __value_Board = value.Board;
            if (__value_Board != null)
            {
                writer.WritePropertyName(PropName_board);
                this.JoineryBoardSerializeHandler(writer, __value_Board);
            }

            // Threshold here is a plain double and is always written, unlike the nullable members
            // around it.
            writer.WriteNumber(PropName_threshold, value.Threshold);
            global::Zensaren.Architecture.JoineryColors? __value_Colors = value.Colors;
            if (__value_Colors != null)
            {
                writer.WritePropertyName(PropName_colors);
                this.JoineryColorsSerializeHandler(writer, __value_Colors);
            }

            // IsExternal is a non-nullable bool, so false is written just as true is.
            writer.WriteBoolean(PropName_isExternal, value.IsExternal);
            // This nullable double is written only when HasValue is true. It then goes through
            // JsonSerializer.Serialize with the NullableDouble type info rather than a direct
            // WriteNumber call.
            double? __value_ThermalTransmittance = value.ThermalTransmittance;
            if (__value_ThermalTransmittance.HasValue)
            {
                writer.WritePropertyName(PropName_thermalTransmittance);
                global::System.Text.Json.JsonSerializer.Serialize<double?>(writer, __value_ThermalTransmittance, NullableDouble);
            }

            global::Zensaren.Architecture.LintelRule? __value_Lintel = value.Lintel;
            // Lintel is a LintelRule object with its own handler, written only when present.
            if (__value_Lintel != null)
            {
                writer.WritePropertyName(PropName_lintel);
                this.LintelRuleSerializeHandler(writer, __value_Lintel);
            }

            global::Zensaren.Architecture.JoineryDetails? __value_Details = value.Details;
            if (__value_Details != null)
            {
                writer.WritePropertyName(PropName_details);
                this.JoineryDetailsSerializeHandler(writer, __value_Details);
            }

            global::Zensaren.Architecture.JoineryShape? __value_Shape = value.Shape;
            if (__value_Shape != null)
            {
                writer.WritePropertyName(PropName_shape);
                // Shape is passed to JsonSerializer.Serialize with this context's JoineryShape
                // type info rather than to a direct handler. It therefore goes through whatever
                // converter that type info carries.
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Shape, this.JoineryShape);
            }

            global::Zensaren.Architecture.JoineryMuntins? __value_Muntins = value.Muntins;
            if (__value_Muntins != null)
            {
                writer.WritePropertyName(PropName_muntins);
                this.JoineryMuntinsSerializeHandler(writer, __value_Muntins);
            }

            global::Zensaren.Architecture.JoineryHardware? __value_Hardware = value.Hardware;
            if (__value_Hardware != null)
            {
                writer.WritePropertyName(PropName_hardware);
                this.JoineryHardwareSerializeHandler(writer, __value_Hardware);
            }

            global::Zensaren.Architecture.JoineryMaterials? __value_Materials = value.Materials;
            if (__value_Materials != null)
            {
                writer.WritePropertyName(PropName_materials);
                this.JoineryMaterialsSerializeHandler(writer, __value_Materials);
            }

            global::Zensaren.Architecture.JoineryBay? __value_Bay = value.Bay;
            if (__value_Bay != null)
            {
                writer.WritePropertyName(PropName_bay);
                this.JoineryBaySerializeHandler(writer, __value_Bay);
            }

            global::Zensaren.Architecture.JoineryProfile? __value_Profile = value.Profile;
            if (__value_Profile != null)
            {
                writer.WritePropertyName(PropName_profile);
                this.JoineryProfileSerializeHandler(writer, __value_Profile);
            }

            // Style is a plain string and is written with WriteString only when non-null.
            string? __value_Style = value.Style;
            if (__value_Style != null)
            {
                writer.WriteString(PropName_style, __value_Style);
            }

            // FrameSection and SashSection are loose JsonObject nodes with no fixed shape. They
            // are written through the serializer with the JsonObject type info rather than through
            // a typed handler.
            global::System.Text.Json.Nodes.JsonObject? __value_FrameSection = value.FrameSection;
            if (__value_FrameSection != null)
            {
                writer.WritePropertyName(PropName_frameSection);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_FrameSection, this.JsonObject);
            }

            global::System.Text.Json.Nodes.JsonObject? __value_SashSection = value.SashSection;
            if (__value_SashSection != null)
            {
                writer.WritePropertyName(PropName_sashSection);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_SashSection, this.JsonObject);
            }

            // Position is a nested JoineryPosition object, written by its handler only when
            // non-null.
            global::Zensaren.Architecture.JoineryPosition? __value_Position = value.Position;
            if (__value_Position != null)
            {
                writer.WritePropertyName(PropName_position);
                this.JoineryPositionSerializeHandler(writer, __value_Position);
            }

            global::Zensaren.Architecture.JoineryFrameless? __value_Frameless = value.Frameless;
            if (__value_Frameless != null)
            {
                writer.WritePropertyName(PropName_frameless);
                this.JoineryFramelessSerializeHandler(writer, __value_Frameless);
            }

            // Mullions and Transoms are arrays of nullable doubles, so single slots may be null.
            // They therefore use the nullable-double array handler, unlike Columns and Rows above.
            double?[]? __value_Mullions = value.Mullions;
            if (__value_Mullions != null)
            {
                writer.WritePropertyName(PropName_mullions);
                this.NullableDoubleArraySerializeHandler(writer, __value_Mullions);
            }

            double?[]? __value_Transoms = value.Transoms;
            if (__value_Transoms != null)
            {
                writer.WritePropertyName(PropName_transoms);
                this.NullableDoubleArraySerializeHandler(writer, __value_Transoms);
            }

            // Meeting and Garage are nested objects, each omitted when null.
            global::Zensaren.Architecture.JoineryMeeting? __value_Meeting = value.Meeting;
            if (__value_Meeting != null)
            {
                writer.WritePropertyName(PropName_meeting);
                this.JoineryMeetingSerializeHandler(writer, __value_Meeting);
            }

            global::Zensaren.Architecture.JoineryGarage? __value_Garage = value.Garage;
            if (__value_Garage != null)
            {
                writer.WritePropertyName(PropName_garage);
                this.JoineryGarageSerializeHandler(writer, __value_Garage);
            }

            // ThresholdInPlan and SillsInPlan follow the same rule as ThermalTransmittance:
            // omitted when null, otherwise serialized with the NullableBoolean type info.
            bool? __value_ThresholdInPlan = value.ThresholdInPlan;
            if (__value_ThresholdInPlan.HasValue)
            {
                writer.WritePropertyName(PropName_thresholdInPlan);
                global::System.Text.Json.JsonSerializer.Serialize<bool?>(writer, __value_ThresholdInPlan, NullableBoolean);
            }

            bool? __value_SillsInPlan = value.SillsInPlan;
            if (__value_SillsInPlan.HasValue)
            {
                writer.WritePropertyName(PropName_sillsInPlan);
                global::System.Text.Json.JsonSerializer.Serialize<bool?>(writer, __value_SillsInPlan, NullableBoolean);
            }

            // IsDoor is written last and always, whether true or false. It has no entry in the
            // constructor parameter list below.
            writer.WriteBoolean(PropName_isDoor, value.IsDoor);
            // Closes the object opened at the start. Every path past the null check reaches this
            // line, which keeps the writer's nesting balanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the 35 JoinerySpec constructor parameters for reading, in constructor order.
        /// Position has to match the parameter's place in the constructor, because argument arrays
        /// are indexed by Position, as the surround's creation delegate shows. Entries 0 to 14
        /// declare no default. Entries 15 to 34 are nullable and default to null, so a JSON object
        /// with no lintel member still constructs, with Lintel null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] JoinerySpecCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Kind through IsExternal (positions 0 to 14) carry HasDefaultValue false and
                // IsNullable false. This table gives the reader no value to pass when one of them
                // is missing.
                Name = "Kind",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Mark",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Width",
                ParameterType = typeof(double),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Height",
                ParameterType = typeof(double),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "SillHeight",
                ParameterType = typeof(double),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Frame",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryFrame),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Sash",
                ParameterType = typeof(global::Zensaren.Architecture.JoinerySash),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Columns",
                ParameterType = typeof(double[]),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Rows",
                ParameterType = typeof(double[]),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Panels",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryPanel[]),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Board",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryBoard),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Threshold",
                ParameterType = typeof(double),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Colors",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryColors),
                Position = 13,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "IsExternal",
                ParameterType = typeof(bool),
                Position = 14,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ThermalTransmittance",
                ParameterType = typeof(double?),
                Position = 15,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Lintel",
                ParameterType = typeof(global::Zensaren.Architecture.LintelRule),
                Position = 16,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Details",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryDetails),
                Position = 17,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Shape",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryShape),
                Position = 18,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Muntins",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryMuntins),
                Position = 19,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Hardware",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryHardware),
                Position = 20,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Materials",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryMaterials),
                Position = 21,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Bay",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryBay),
                Position = 22,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Profile",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryProfile),
                Position = 23,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Style",
                ParameterType = typeof(string),
                Position = 24,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "FrameSection",
                ParameterType = typeof(global::System.Text.Json.Nodes.JsonObject),
                Position = 25,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SashSection",
                ParameterType = typeof(global::System.Text.Json.Nodes.JsonObject),
                Position = 26,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Position",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryPosition),
                Position = 27,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Frameless",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryFrameless),
                Position = 28,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Mullions",
                ParameterType = typeof(double?[]),
                Position = 29,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Transoms",
                ParameterType = typeof(double?[]),
                Position = 30,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Meeting",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryMeeting),
                Position = 31,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Garage",
                ParameterType = typeof(global::Zensaren.Architecture.JoineryGarage),
                Position = 32,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ThresholdInPlan",
                ParameterType = typeof(bool?),
                Position = 33,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SillsInPlan",
                ParameterType = typeof(bool?),
                Position = 34,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
    }
}
namespace Zensaren.Architecture
{
    public partial class ArchitectureJson
    {
        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::Zensaren.Architecture.JoinerySurround"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.JoinerySurround> JoinerySurround
        {
            // Returns the JsonTypeInfo for JoinerySurround. The first get calls
            // Options.GetTypeInfo and stores the result in the backing field, and later gets
            // return that stored instance. The cast assumes Options resolves this type to a
            // JsonTypeInfo<JoinerySurround>.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.JoinerySurround>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.JoinerySurround));
        }

        /// <summary>
        /// Builds the JoinerySurround type info for the given options. When
        /// TryGetTypeInfoForRuntimeCustomConverter returns true, its result is used unchanged.
        /// Otherwise an object description is assembled from the constructor delegate, the property
        /// list, the constructor parameter list and the direct serialize handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.JoinerySurround> Create_JoinerySurround(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.JoinerySurround>(options, out var jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.JoinerySurround>()
                {
                    // ObjectCreator is null, so there is no parameterless creation, and instances
                    // come only from the parameterized delegate. The delegate casts args by index:
                    // 0 On, 1 Width, 2 Projection, 3 Sill, 4 Material. These indexes must agree
                    // with the Position values in JoinerySurroundCtorParamInit. If they disagree,
                    // a cast throws or two values trade places; for example, swapping Width and
                    // Projection there would silently exchange the two doubles.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.JoinerySurround((bool)args[0], (double)args[1], (double)args[2], (bool)args[3], (string?)args[4]),
                    PropertyMetadataInitializer = _ => JoinerySurroundPropInit(options),
                    ConstructorParameterMetadataInitializer = JoinerySurroundCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySurround).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: [typeof(bool), typeof(double), typeof(double), typeof(bool), typeof(string)], modifiers: null),
                    SerializeHandler = JoinerySurroundSerializeHandler,
                };

                // CreateObjectInfo turns the description into the final type info, bound to these
                // options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zensaren.Architecture.JoinerySurround>(options, objectInfo);
                // A null NumberHandling sets no per-type number handling, so the options' own
                // setting stays in effect.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches mark this context as the originating resolver, the custom-converter
            // branch included.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the five property descriptions for JoinerySurround, in constructor order. Each
        /// getter casts the boxed object and reads one property. Each setter throws
        /// InvalidOperationException because the properties are init-only, so when reading, values
        /// reach the object only through the constructor arguments described in
        /// JoinerySurroundCtorParamInit.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] JoinerySurroundPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            // No converter, ignore condition or explicit JSON name is set for On, so those are
            // left to the options. AttributeProviderFactory finds the property by reflection
            // through a delegate, so the lookup runs only when that delegate is invoked.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySurround),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySurround)obj).On,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "On",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySurround).GetProperty("On", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(bool), indexParameterTypes: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Index 0 in the array matches On's constructor position 0, and the later entries keep
            // this alignment through index 4.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            // Width is a double whose constructor default is 0.08. That default applies only when
            // reading; the getter returns whatever the instance holds.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySurround),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySurround)obj).Width,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySurround).GetProperty("Width", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(double), indexParameterTypes: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            // Projection is described the same way as Width; its constructor default is 0.02.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySurround),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySurround)obj).Projection,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Projection",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySurround).GetProperty("Projection", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(double), indexParameterTypes: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info2);

            // Sill is a bool whose constructor default is true, unlike On, which defaults to
            // false.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySurround),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySurround)obj).Sill,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sill",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySurround).GetProperty("Sill", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(bool), indexParameterTypes: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            // Material is the only reference-typed member. It is nullable with a null default, and
            // the serialize handler omits it when null.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zensaren.Architecture.JoinerySurround),
                Converter = null,
                Getter = static obj => ((global::Zensaren.Architecture.JoinerySurround)obj).Material,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Material",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoinerySurround).GetProperty("Material", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, propertyType: typeof(string), indexParameterTypes: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            // The array has exactly five slots, all filled above. Adding a surround property means
            // growing the array and adding a matching constructor entry, delegate cast and handler
            // line.
            return properties;
        }

        /// <summary>
        /// Writes one JoinerySurround directly. On, Width, Projection and Sill are value types and
        /// are written every time; Material is written only when non-null. Example: an instance
        /// built from the constructor defaults (false, 0.08, 0.02, true, null) produces an object
        /// with four members and no material member.
        /// </summary>
        private void JoinerySurroundSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zensaren.Architecture.JoinerySurround value)
        {
            // A null surround is written as the JSON null literal, with no object opened.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_on, value.On);
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteNumber(PropName_projection, value.Projection);
            writer.WriteBoolean(PropName_sill, value.Sill);
            // Material is read once into a local, so the null test and the write see the same
            // value.
            string? __value_Material = value.Material;
            if (__value_Material != null)
            {
                writer.WriteString(PropName_material, __value_Material);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the five JoinerySurround constructor parameters with their defaults, in Position
        /// order. Every entry has HasDefaultValue true, so reading an empty JSON object builds
        /// JoinerySurround(false, 0.08, 0.02, true, null). Reading an object with only a width of
        /// 0.1 gives Width 0.1 and the other four defaults.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] JoinerySurroundCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // On and Sill are non-nullable bools, and Width and Projection are non-nullable
                // doubles. Only Material, at Position 4, is marked nullable.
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
                ParameterType = typeof(double),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = 0.08,
                IsNullable = false,
            },
            new()
            {
                Name = "Projection",
                ParameterType = typeof(double),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = 0.02,
                IsNullable = false,
            },
            new()
            {
                Name = "Sill",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = true,
                IsNullable = false,
            },
            new()
            {
                Name = "Material",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
    }
}
namespace Zensaren.Architecture
{
    public partial class ArchitectureJson
    {
        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::Zensaren.Architecture.JoineryThreshold"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.JoineryThreshold> JoineryThreshold
        {
            // Caches the type info the same way as the surround property: the first get resolves
            // JoineryThreshold through Options.GetTypeInfo and stores it, and later gets reuse it.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.JoineryThreshold>)Options.GetTypeInfo(typeof(global::Zensaren.Architecture.JoineryThreshold));
        }

        /// <summary>
        /// Builds the JoineryThreshold type info the same way as Create_JoinerySurround. A type
        /// info from a runtime custom converter is kept as is; otherwise an object description with
        /// a five-argument constructor delegate becomes the type info.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zensaren.Architecture.JoineryThreshold> Create_JoineryThreshold(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zensaren.Architecture.JoineryThreshold>(options, out var jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zensaren.Architecture.JoineryThreshold>()
                {
                    // With no parameterless creator, the delegate casts args in order as bool,
                    // double, string?, double? and double?. A null at position 3 or 4 casts to a
                    // null double?, while a null at position 0 or 1 would throw when unboxed. The
                    // reflection lookup below names the same five types in the same order, or
                    // GetConstructor returns null.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Zensaren.Architecture.JoineryThreshold((bool)args[0], (double)args[1], (string?)args[2], (double?)args[3], (double?)args[4]),
                    PropertyMetadataInitializer = _ => JoineryThresholdPropInit(options),
                    ConstructorParameterMetadataInitializer = JoineryThresholdCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zensaren.Architecture.JoineryThreshold).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: [typeof(bool), typeof(double), typeof(string), typeof(double?), typeof(double?)], modifiers: null),
                    SerializeHandler = JoineryThresholdSerializeHandler,
                };

                // CreateObjectInfo binds the description to these options. Property and
                // constructor metadata are supplied later through the initializer delegates.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zensaren.Architecture.JoineryThreshold>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As for the surround, this context is recorded as the originating resolver on either
            // path before the type info is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
