using System.Text.Json.Serialization;

namespace CallaVia.Studio.Engine.Output;

[JsonSourceGenerationOptions(UseStringEnumConverter = true, Converters = new[] { typeof(AudioDiagnosticsLoudnessConverter) })]
[JsonSerializable(typeof(AudioDiagnosticsSnapshot[]))]
internal sealed partial class AudioDiagnosticsJsonContext : JsonSerializerContext;
