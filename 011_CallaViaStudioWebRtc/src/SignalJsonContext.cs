using System.Text.Json.Serialization;

namespace CallaVia.Studio.WebRtc;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SignalEnvelope))]
internal partial class SignalJsonContext : JsonSerializerContext;
