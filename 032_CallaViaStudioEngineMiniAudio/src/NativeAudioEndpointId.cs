namespace CallaVia.Studio.Engine.MiniAudio;

/// <summary>
/// Device paths carry the backend name in front of the raw endpoint ID, so an ID saved under one
/// backend is never opened by another.
/// </summary>
internal static class NativeAudioEndpointId
{
    internal static string Encode(string backend, string rawId) => backend + ":" + rawId;

    internal static string Decode(string backend, string endpointId)
    {
        var prefix = backend + ":";
        if (!endpointId.StartsWith(prefix, StringComparison.Ordinal) || endpointId.Length == prefix.Length)
            throw new NativeAudioUnavailableException($"Audio endpoint '{endpointId}' does not belong to the {backend} backend.");
        return endpointId[prefix.Length..];
    }
}
