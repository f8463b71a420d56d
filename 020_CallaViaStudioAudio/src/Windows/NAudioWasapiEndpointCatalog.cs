/*
 * Lists active WASAPI endpoints for one data-flow direction as ID and friendly-name pairs, and
 * reports the default endpoint ID for a flow and role. Each call opens and disposes its own
 * MMDeviceEnumerator.
 */
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;

namespace CallaVia.Studio.Audio.Windows;

[SupportedOSPlatform("windows")]
internal sealed class NAudioWasapiEndpointCatalog : IWasapiEndpointCatalog
{
    public IReadOnlyList<WasapiEndpointDescriptor> EnumerateActive(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        var collection = enumerator.EnumerateAudioEndPoints(
            flow,
            DeviceState.Active);
        var result = new List<WasapiEndpointDescriptor>(collection.Count);
        for (var index = 0; index < collection.Count; index++)
        {
            // Each endpoint is disposed once its ID and name are copied, so the returned
            // descriptors hold only strings.
            using var endpoint = collection[index];
            result.Add(new WasapiEndpointDescriptor(
                endpoint.ID,
                endpoint.FriendlyName));
        }
        return result;
    }

    public string? GetDefaultEndpointId(DataFlow flow, Role role)
    {
        using var enumerator = new MMDeviceEnumerator();
        // Checked first so that a flow with no default returns null without looking one up.
        if (!enumerator.HasDefaultAudioEndpoint(flow, role))
        {
            return null;
        }

        using var endpoint = enumerator.GetDefaultAudioEndpoint(flow, role);
        return endpoint.ID;
    }
}
