#pragma warning disable CS0162

namespace CallaVia.Studio.Engine.Output
{
    internal sealed partial class AudioDiagnosticsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AudioBufferPositionCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Status",
                    ParameterType = typeof(global::CallaVia.Studio.Audio.AudioBufferPositionStatus),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "ProducedFrames",
                    ParameterType = typeof(long),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "ConsumedFrames",
                    ParameterType = typeof(long),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "QueuedFrames",
                    ParameterType = typeof(long),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioBufferPositionStatus> AudioBufferPositionStatus
        {
            get => _AudioBufferPositionStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioBufferPositionStatus>)Options.GetTypeInfo(typeof(global::CallaVia.Studio.Audio.AudioBufferPositionStatus));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioBufferPositionStatus> Create_AudioBufferPositionStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CallaVia.Studio.Audio.AudioBufferPositionStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioBufferPositionStatus> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::CallaVia.Studio.Audio.AudioBufferPositionStatus), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::CallaVia.Studio.Audio.AudioBufferPositionStatus>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::CallaVia.Studio.Audio.AudioBufferPositionStatus>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingObservation> AudioClockTimingObservation
        {
            get => _AudioClockTimingObservation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingObservation>)Options.GetTypeInfo(typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingObservation> Create_AudioClockTimingObservation(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CallaVia.Studio.Audio.AudioClockTimingObservation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingObservation> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CallaVia.Studio.Audio.AudioClockTimingObservation> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CallaVia.Studio.Audio.AudioClockTimingObservation((int)args[0], (global::CallaVia.Studio.Audio.AudioClockTimingStatus)args[1], (ulong)args[2], (ulong)args[3], (ulong)args[4]),
                    PropertyMetadataInitializer = _ => AudioClockTimingObservationPropInit(options),
                    ConstructorParameterMetadataInitializer = AudioClockTimingObservationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(int), typeof(global::CallaVia.Studio.Audio.AudioClockTimingStatus), typeof(ulong), typeof(ulong), typeof(ulong)}, null),
                    SerializeHandler = AudioClockTimingObservationSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CallaVia.Studio.Audio.AudioClockTimingObservation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AudioClockTimingObservationPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation),
                Converter = null,
                Getter = static obj => ((global::CallaVia.Studio.Audio.AudioClockTimingObservation)obj).HResult,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HResult",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation).GetProperty("HResult", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CallaVia.Studio.Audio.AudioClockTimingStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation),
                Converter = null,
                Getter = static obj => ((global::CallaVia.Studio.Audio.AudioClockTimingObservation)obj).Status,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::CallaVia.Studio.Audio.AudioClockTimingStatus), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::CallaVia.Studio.Audio.AudioClockTimingStatus>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation),
                Converter = null,
                Getter = static obj => ((global::CallaVia.Studio.Audio.AudioClockTimingObservation)obj).PositionUnits,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PositionUnits",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation).GetProperty("PositionUnits", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(ulong), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation),
                Converter = null,
                Getter = static obj => ((global::CallaVia.Studio.Audio.AudioClockTimingObservation)obj).QpcPosition100Ns,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QpcPosition100Ns",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation).GetProperty("QpcPosition100Ns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(ulong), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<ulong>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation),
                Converter = null,
                Getter = static obj => ((global::CallaVia.Studio.Audio.AudioClockTimingObservation)obj).FrequencyUnitsPerSecond,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FrequencyUnitsPerSecond",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation).GetProperty("FrequencyUnitsPerSecond", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(ulong), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<ulong>(options, info4);

            return properties;
        }

        private void AudioClockTimingObservationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CallaVia.Studio.Audio.AudioClockTimingObservation value)
        {
            writer.WriteStartObject();
            writer.WriteNumber(PropName_HResult, value.HResult);
            writer.WritePropertyName(PropName_Status);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, AudioClockTimingStatus);
            writer.WriteNumber(PropName_PositionUnits, value.PositionUnits);
            writer.WriteNumber(PropName_QpcPosition100Ns, value.QpcPosition100Ns);
            writer.WriteNumber(PropName_FrequencyUnitsPerSecond, value.FrequencyUnitsPerSecond);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AudioClockTimingObservationCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "HResult",
                    ParameterType = typeof(int),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Status",
                    ParameterType = typeof(global::CallaVia.Studio.Audio.AudioClockTimingStatus),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "PositionUnits",
                    ParameterType = typeof(ulong),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "QpcPosition100Ns",
                    ParameterType = typeof(ulong),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "FrequencyUnitsPerSecond",
                    ParameterType = typeof(ulong),
                    Position = 4,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingStatus> AudioClockTimingStatus
        {
            get => _AudioClockTimingStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingStatus>)Options.GetTypeInfo(typeof(global::CallaVia.Studio.Audio.AudioClockTimingStatus));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingStatus> Create_AudioClockTimingStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CallaVia.Studio.Audio.AudioClockTimingStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioClockTimingStatus> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::CallaVia.Studio.Audio.AudioClockTimingStatus), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::CallaVia.Studio.Audio.AudioClockTimingStatus>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::CallaVia.Studio.Audio.AudioClockTimingStatus>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketFlags> AudioPacketFlags
        {
            get => _AudioPacketFlags ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketFlags>)Options.GetTypeInfo(typeof(global::CallaVia.Studio.Audio.AudioPacketFlags));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketFlags> Create_AudioPacketFlags(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CallaVia.Studio.Audio.AudioPacketFlags>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketFlags> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::CallaVia.Studio.Audio.AudioPacketFlags), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::CallaVia.Studio.Audio.AudioPacketFlags>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::CallaVia.Studio.Audio.AudioPacketFlags>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketTiming> AudioPacketTiming
        {
            get => _AudioPacketTiming ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketTiming>)Options.GetTypeInfo(typeof(global::CallaVia.Studio.Audio.AudioPacketTiming));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketTiming> Create_AudioPacketTiming(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CallaVia.Studio.Audio.AudioPacketTiming>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CallaVia.Studio.Audio.AudioPacketTiming> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CallaVia.Studio.Audio.AudioPacketTiming> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CallaVia.Studio.Audio.AudioPacketTiming((long)args[0], (ulong)args[1], (ulong)args[2], (ulong)args[3], args[4] is null ? (global::CallaVia.Studio.Audio.AudioClockTimingObservation?)null : (global::CallaVia.Studio.Audio.AudioClockTimingObservation?)args[4], (int)args[5], (int)args[6], (ulong)args[7], (ulong)args[8], (long)args[9], (float)args[10], (float)args[11]),
                    PropertyMetadataInitializer = _ => AudioPacketTimingPropInit(options),
                    ConstructorParameterMetadataInitializer = AudioPacketTimingCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CallaVia.Studio.Audio.AudioPacketTiming).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(long), typeof(ulong), typeof(ulong), typeof(ulong), typeof(global::CallaVia.Studio.Audio.AudioClockTimingObservation?), typeof(int), typeof(int), typeof(ulong), typeof(ulong), typeof(long), typeof(float), typeof(float)}, null),
                    SerializeHandler = AudioPacketTimingSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CallaVia.Studio.Audio.AudioPacketTiming>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
