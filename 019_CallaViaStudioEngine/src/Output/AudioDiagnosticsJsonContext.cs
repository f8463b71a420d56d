#nullable disable

using System.Text.Json.Serialization;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Output
{
    /// <summary>
    /// Native AOT-friendly JSON source generation for <see cref="AudioDiagnosticsSnapshot"/>.
    /// </summary>
    [JsonSerializable(typeof(AudioDiagnosticsSnapshot[]))]
    [JsonSourceGenerationOptions(
        UseStringEnumConverter = true,
        Converters = new[] { typeof(AudioDiagnosticsLoudnessConverter) })]
    internal sealed partial class AudioDiagnosticsJsonContext : JsonSerializerContext
    {
    }
}
