/*
 * Describes how two diagnostics records, AudioMonitorDiagnostics and AudioProgramDiagnostics, are
 * written to and read from JSON with System.Text.Json, and exposes cached type-info accessors for
 * them and for AudioSourceDiagnostics. A public accessor asks Options.GetTypeInfo for a type and
 * caches the result, and for AudioProgramDiagnostics the matching Create_ method builds that
 * metadata from three parts: a property list, a constructor-parameter list and a write handler.
 * Reading goes through a creator delegate that takes an argument array indexed by each parameter's
 * Position, so the parameter lists, the args indexes and the creator's initializer must stay in
 * step. Writing goes through the handlers, which emit every property in a fixed order under the
 * PropName_ names.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using JsonPropInfo = System.Text.Json.Serialization.Metadata.JsonPropertyInfo;

#nullable enable
namespace CallaVia.Studio.Engine.Output
{
    internal sealed partial class AudioDiagnosticsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes an AudioMonitorDiagnostics as one JSON object with five members, in the same
        /// order as the parameter positions below. Every member is written unconditionally, with no
        /// per-property ignore check.
        /// </summary>
        private void AudioMonitorDiagnosticsSerializeHandler(Utf8JsonWriter writer, AudioMonitorDiagnostics value)
        {
            writer.WriteStartObject();
            // Each PropName_ field used here is written as the property name, so the output names
            // come from those fields rather than from the CLR member names.
            writer.WriteBoolean(PropName_IsRegistered, value.IsRegistered);
            // The name is written first, so the following Serialize call must emit exactly one
            // JSON value, possibly null, to keep the object well formed.
            writer.WritePropertyName(PropName_Statistics);
            // Statistics may be null, and the NullableMonitoringPlaybackStats type info decides
            // how that value is written.
            JsonSerializer.Serialize(writer, value.Statistics, NullableMonitoringPlaybackStats);
            // The two long counters are written as plain JSON integers with no quoting, since
            // nothing here applies a number-handling option.
            writer.WriteNumber(PropName_WriteFailures, value.WriteFailures);
            writer.WriteNumber(PropName_SlowWrites, value.SlowWrites);
            writer.WriteBoolean(PropName_ProgramMonitoringBlocked, value.ProgramMonitoringBlocked);
            // Closes the object opened above; a throw from any write in between leaves the writer
            // in the middle of the object.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Lists the five values used to build an AudioMonitorDiagnostics when reading.
        /// IsMemberInitializer marks each one as an init property set through an object
        /// initializer, not a real constructor argument, and Position is the index the creator
        /// reads from its argument array. Only Statistics has IsNullable set.
        /// </summary>
        private static JsonParameterInfoValues[] AudioMonitorDiagnosticsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Name must match the property name so that an incoming JSON member can be routed
                // to argument slot 0.
                Name = "IsRegistered",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Statistics",
                ParameterType = typeof(MonitoringPlaybackStats?),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "WriteFailures",
                ParameterType = typeof(long),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "SlowWrites",
                ParameterType = typeof(long),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ProgramMonitoringBlocked",
                ParameterType = typeof(bool),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Fetches the metadata once and then returns the cached field through ??=. GetTypeInfo
        /// returns the untyped JsonTypeInfo, so the result is cast to the generic form. If two
        /// threads make the first call at the same time, each may call GetTypeInfo, and whichever
        /// result is stored last is kept.
        /// </summary>
        public JsonTypeInfo<AudioProgramDiagnostics> AudioProgramDiagnostics =>
            _AudioProgramDiagnostics ??= (JsonTypeInfo<AudioProgramDiagnostics>)Options.GetTypeInfo(typeof(AudioProgramDiagnostics));
        /// <summary>
        /// Builds the metadata for AudioProgramDiagnostics under the given options. If the options
        /// hold a custom converter for this type, that converter's type info is used and none of
        /// the property, constructor or handler metadata below is built. In both cases the result
        /// is marked as coming from this context before it is returned.
        /// </summary>
        private JsonTypeInfo<AudioProgramDiagnostics> Create_AudioProgramDiagnostics(JsonSerializerOptions options)
        {
            // A true result means a runtime converter from the options takes over both reading and
            // writing for this type.
            if (!TryGetTypeInfoForRuntimeCustomConverter<AudioProgramDiagnostics>(options, out var jsonTypeInfo))
            {
                // With ObjectCreator null there is no parameterless path, so reading always fills
                // an argument array and calls the parameterized creator. That creator unboxes
                // args[0] through args[10] in the same order as
                // AudioProgramDiagnosticsCtorParamInit. For example, the JSON
                // {"HasOutput":true,"LimiterGain":0.5} lands in args[0] as true and args[9] as
                // 0.5. Only args[10] is cast to a nullable type (float?), so it alone can be null.
                // The attribute provider looks up a parameterless instance constructor through
                // reflection, and PropertyMetadataInitializer ignores its argument and uses the
                // captured options.
                var objectInfo = new JsonObjectInfoValues<AudioProgramDiagnostics>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new AudioProgramDiagnostics
                    {
                        HasOutput = (bool)args[0],
                        ProgramWindowStartNs = (long)args[1],
                        ProgramWindowEndNs = (long)args[2],
                        Placement = (AudioTimelinePlacementMetrics)args[3],
                        ClippedSamples = (long)args[4],
                        NonFiniteSamples = (long)args[5],
                        SourceReadDiscontinuities = (long)args[6],
                        SourceTimingRestarts = (long)args[7],
                        LimiterOverloadFrames = (long)args[8],
                        LimiterGain = (double)args[9],
                        PreClampPeak = (float?)args[10]
                    },
                    PropertyMetadataInitializer = _ => AudioProgramDiagnosticsPropInit(options),
                    ConstructorParameterMetadataInitializer = AudioProgramDiagnosticsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetConstructor(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                        null,
                        Type.EmptyTypes,
                        null),
                    SerializeHandler = AudioProgramDiagnosticsSerializeHandler
                };
                // Combines the creator, the property list, the parameter list and the write
                // handler into a single JsonTypeInfo bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null value sets no type-level number handling, so numbers follow whatever the
                // options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            // Records this context as the resolver that produced the info, on both the converter
            // path and the built path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the eleven property descriptors for AudioProgramDiagnostics in the order of the
        /// type's members. Each getter casts the boxed object and reads one property. Each setter
        /// throws, because the properties are init-only and values reach an instance only through
        /// the creator. Converter null leaves converter choice to the options for each property
        /// type. JsonPropertyName null means no attribute rename is applied, and the attribute
        /// provider fetches the property through reflection by name and type.
        /// </summary>
        private static JsonPropInfo[] AudioProgramDiagnosticsPropInit(JsonSerializerOptions options)
        {
            // The array size must equal the number of descriptors filled in below, or an index
            // goes out of range.
            var properties = new JsonPropInfo[11];
            // Describes HasOutput, the bool that fills slot 0 of the property list and of the
            // constructor arguments.
            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).HasOutput,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasOutput",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("HasOutput", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Type.EmptyTypes, null)
            };
            // CreatePropertyInfo ties each descriptor to the same options used for the type as a
            // whole.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // The long window start, whose name and type must match the member exactly, or the
            // reflection lookup in AttributeProviderFactory finds nothing.
            var info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).ProgramWindowStartNs,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProgramWindowStartNs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("ProgramWindowStartNs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Type.EmptyTypes, null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // The long window end is described the same way, at index 2.
            var info2 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).ProgramWindowEndNs,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProgramWindowEndNs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("ProgramWindowEndNs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Type.EmptyTypes, null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Placement is a nested AudioTimelinePlacementMetrics, whose metadata the options
            // resolve by type, since Converter is null.
            var info3 = new JsonPropertyInfoValues<AudioTimelinePlacementMetrics>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).Placement,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Placement",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("Placement", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(AudioTimelinePlacementMetrics), Type.EmptyTypes, null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // The first of five long counters, at indexes 4 to 8, that share one shape and differ
            // only in the getter and the name.
            var info4 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).ClippedSamples,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClippedSamples",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("ClippedSamples", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Type.EmptyTypes, null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            var info5 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).NonFiniteSamples,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NonFiniteSamples",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("NonFiniteSamples", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Type.EmptyTypes, null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            var info6 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).SourceReadDiscontinuities,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SourceReadDiscontinuities",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("SourceReadDiscontinuities", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Type.EmptyTypes, null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).SourceTimingRestarts,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SourceTimingRestarts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("SourceTimingRestarts", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Type.EmptyTypes, null)
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            var info8 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).LimiterOverloadFrames,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LimiterOverloadFrames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("LimiterOverloadFrames", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(long), Type.EmptyTypes, null)
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            // LimiterGain is the only double property in the list.
            var info9 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).LimiterGain,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LimiterGain",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("LimiterGain", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(double), Type.EmptyTypes, null)
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            // PreClampPeak is the only nullable property in the list, so its descriptor uses
            // float? as the type argument.
            var info10 = new JsonPropertyInfoValues<float?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(AudioProgramDiagnostics),
                Converter = null,
                Getter = static obj => ((AudioProgramDiagnostics)obj).PreClampPeak,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PreClampPeak",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(AudioProgramDiagnostics).GetProperty("PreClampPeak", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(float?), Type.EmptyTypes, null)
            };
            // Fills the last slot, index 10, which is why the array above is sized 11.
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
            return properties;
        }
        /// <summary>
        /// Writes an AudioProgramDiagnostics as one JSON object with eleven members, in the same
        /// order as the property list. The handler does not consult the property descriptors, so a
        /// change to a member must be made here, in the property list, in the creator and in the
        /// parameter list.
        /// </summary>
        private void AudioProgramDiagnosticsSerializeHandler(Utf8JsonWriter writer, AudioProgramDiagnostics value)
        {
            writer.WriteStartObject();
            // Written as a literal true or false, with nothing skipped when the value is false.
            writer.WriteBoolean(PropName_HasOutput, value.HasOutput);
            // The window bounds are written as two separate integers; nothing here checks that the
            // start is less than or equal to the end.
            writer.WriteNumber(PropName_ProgramWindowStartNs, value.ProgramWindowStartNs);
            writer.WriteNumber(PropName_ProgramWindowEndNs, value.ProgramWindowEndNs);
            writer.WritePropertyName(PropName_Placement);
            // Placement is written by calling its handler directly on the same writer, which
            // produces a nested object after the property name.
            AudioTimelinePlacementMetricsSerializeHandler(writer, value.Placement);
            // Each of the five counters becomes a JSON integer with the full long range kept.
            writer.WriteNumber(PropName_ClippedSamples, value.ClippedSamples);
            writer.WriteNumber(PropName_NonFiniteSamples, value.NonFiniteSamples);
            writer.WriteNumber(PropName_SourceReadDiscontinuities, value.SourceReadDiscontinuities);
            writer.WriteNumber(PropName_SourceTimingRestarts, value.SourceTimingRestarts);
            writer.WriteNumber(PropName_LimiterOverloadFrames, value.LimiterOverloadFrames);
            // Utf8JsonWriter.WriteNumber throws an ArgumentException for NaN or infinite doubles,
            // so a LimiterGain of that kind stops serialization here.
            writer.WriteNumber(PropName_LimiterGain, value.LimiterGain);
            writer.WritePropertyName(PropName_PreClampPeak);
            // PreClampPeak is written through the NullableSingle type info, which handles the case
            // where the float? has no value.
            JsonSerializer.Serialize(writer, value.PreClampPeak, NullableSingle);
            // Ends the object only after all eleven members have been written.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Lists the eleven values used to build an AudioProgramDiagnostics when reading. Position
        /// 0 to 10 is the args index the creator unboxes, and ParameterType must match the cast
        /// there, for example long at position 4 for ClippedSamples. Only PreClampPeak, at position
        /// 10, has IsNullable set.
        /// </summary>
        private static JsonParameterInfoValues[] AudioProgramDiagnosticsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Slot 0, a non-nullable bool set as an init member rather than passed to a
                // constructor.
                Name = "HasOutput",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ProgramWindowStartNs",
                ParameterType = typeof(long),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ProgramWindowEndNs",
                ParameterType = typeof(long),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Placement",
                ParameterType = typeof(AudioTimelinePlacementMetrics),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "ClippedSamples",
                ParameterType = typeof(long),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "NonFiniteSamples",
                ParameterType = typeof(long),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "SourceReadDiscontinuities",
                ParameterType = typeof(long),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "SourceTimingRestarts",
                ParameterType = typeof(long),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "LimiterOverloadFrames",
                ParameterType = typeof(long),
                Position = 8,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "LimiterGain",
                ParameterType = typeof(double),
                Position = 9,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "PreClampPeak",
                ParameterType = typeof(float?),
                Position = 10,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };
        /// <summary>
        /// Works the same way as the AudioProgramDiagnostics accessor: the first call resolves the
        /// AudioSourceDiagnostics metadata from the options and later calls return the cached
        /// field.
        /// </summary>
        public JsonTypeInfo<AudioSourceDiagnostics> AudioSourceDiagnostics =>
            _AudioSourceDiagnostics ??= (JsonTypeInfo<AudioSourceDiagnostics>)Options.GetTypeInfo(typeof(AudioSourceDiagnostics));
    }
}
