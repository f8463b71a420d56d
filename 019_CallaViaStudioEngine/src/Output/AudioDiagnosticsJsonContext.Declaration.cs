using System.Text.Json.Serialization;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Source-generated JSON context for <see cref="AudioDiagnosticsSnapshot"/>.
/// Serialises enums as their string names rather than numeric ordinals.
/// </summary>
[JsonSourceGenerationOptions(
    UseStringEnumConverter = true,
    Converters = [typeof(AudioDiagnosticsLoudnessConverter)])]
[JsonSerializable(typeof(AudioDiagnosticsSnapshot[]))]
internal sealed partial class AudioDiagnosticsJsonContext : JsonSerializerContext;
