using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>Source-generated serializer for the native model bundle manifest.</summary>
[JsonSerializable(typeof(NativeModel3DBundleManifest))]
internal sealed partial class NativeModel3DBundleJsonContext : JsonSerializerContext;
