using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.Recording;

[JsonSerializable(typeof(RecordedTakeOrigin))]
internal partial class TakeOriginJsonContext : JsonSerializerContext;
