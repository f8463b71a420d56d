namespace CallaVia.Studio.Services {
    using global::System.Text.Json.Serialization;
    
    
    /// <summary>
    /// Source generated JsonSerializer context for rich-text clipboard payloads.
    /// </summary>
    [JsonSerializable(typeof(RichTextClipboardPayload))]
    internal sealed partial class RichTextClipboardJsonContext : JsonSerializerContext {
    }
}
