using System.Text.Json.Serialization;

namespace CallaVia.Studio.Engine.Output;

[JsonSerializable(typeof(AudioDiagnosticsSnapshot[]))]
[JsonSourceGenerationOptions(
    UseStringEnumConverter = true,
    Converters = [typeof(AudioDiagnosticsLoudnessConverter)])]
internal sealed partial class AudioDiagnosticsJsonContext : JsonSerializerContext;
