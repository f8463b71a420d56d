/*
 * Turns the catalog's endpoint list for one flow into AudioDevice entries keyed by exact endpoint
 * ID, marking the entry whose ID matches the Role.Multimedia default. Alongside each list it
 * publishes a per-flow diagnostic, which the service exposes. The diagnostic gives a status, the
 * kept and skipped counts, and the joined reasons. An exception from the catalog listing yields an
 * empty list and an Unavailable diagnostic instead of propagating.
 */
using NAudio.CoreAudioApi;

namespace CallaVia.Studio.Audio.Windows;

/// <summary>
/// Exact IMMDevice endpoint-ID adapter for the cross-platform audio device
/// inventory contract.
/// </summary>
internal sealed class WasapiExactAudioDeviceEnumerator
    : IAudioDeviceEnumerator
{
    /// <summary>
    /// Reported until the first enumeration for each flow publishes its own diagnostic.
    /// </summary>
    private static readonly WasapiEndpointEnumerationDiagnostic
        InitialInputDiagnostic =
        new(
            DataFlow.Capture,
            WasapiEndpointEnumerationStatus.NotEnumerated,
            0,
            0,
            null);
    private static readonly WasapiEndpointEnumerationDiagnostic
        InitialOutputDiagnostic =
        new(
            DataFlow.Render,
            WasapiEndpointEnumerationStatus.NotEnumerated,
            0,
            0,
            null);

    private readonly IWasapiEndpointCatalog _catalog;
    /// <summary>
    /// Replaced whole by PublishDiagnostic and read through Volatile, so readers on other threads
    /// see a complete record.
    /// </summary>
    private WasapiEndpointEnumerationDiagnostic _inputDiagnostic =
        InitialInputDiagnostic;
    private WasapiEndpointEnumerationDiagnostic _outputDiagnostic =
        InitialOutputDiagnostic;

    /// <summary>Initializes an enumerator backed by <paramref name="catalog"/>.</summary>
    public WasapiExactAudioDeviceEnumerator(IWasapiEndpointCatalog catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    /// <summary>Most recent input diagnostic, including exhausted ID units.</summary>
    public WasapiEndpointEnumerationDiagnostic InputDiagnostic =>
        Volatile.Read(in _inputDiagnostic);

    /// <summary>Most recent output diagnostic, including exhausted ID units.</summary>
    public WasapiEndpointEnumerationDiagnostic OutputDiagnostic =>
        Volatile.Read(in _outputDiagnostic);

    /// <inheritdoc />
    public IReadOnlyList<AudioDevice> EnumerateInput() =>
        Enumerate(DataFlow.Capture);

    /// <inheritdoc />
    public IReadOnlyList<AudioDevice> EnumerateOutput() =>
        Enumerate(DataFlow.Render);

    /// <summary>
    /// Status starts as Available, and each problem found downgrades it to Degraded; Unavailable
    /// overrides when no device remains. Example: with three endpoints, one with a blank ID and the
    /// default matched, the result is Degraded with EndpointCount 2 and SkippedEndpointCount 1.
    /// </summary>
    private IReadOnlyList<AudioDevice> Enumerate(DataFlow flow)
    {
        try
        {
            var endpoints = _catalog.EnumerateActive(flow);
            // An empty list returns before the default lookup and is reported as NoActiveEndpoints
            // rather than Unavailable.
            if (endpoints.Count == 0)
            {
                PublishDiagnostic(
                    new WasapiEndpointEnumerationDiagnostic(
                        flow,
                        WasapiEndpointEnumerationStatus.NoActiveEndpoints,
                        0,
                        0,
                        $"WASAPI reported no active {flow} endpoints."));
                return Array.Empty<AudioDevice>();
            }

            string? defaultId = null;
            string? defaultLookupReason = null;
            // Caught separately, so a failed default lookup still lets the endpoints be listed,
            // just with no default marked.
            try
            {
                defaultId = _catalog.GetDefaultEndpointId(
                    flow,
                    Role.Multimedia);
            }
            catch (Exception exception)
            {
                defaultLookupReason =
                    "Default endpoint lookup failed: " + exception.Message;
            }

            var devices = new List<AudioDevice>(endpoints.Count);
            var idAbsentCount = 0;
            for (var index = 0; index < endpoints.Count; index++)
            {
                var endpoint = endpoints[index];
                if (string.IsNullOrWhiteSpace(endpoint.Id))
                {
                    // An endpoint without an exact IMMDevice ID is skipped
                    // and counted.
                    idAbsentCount++;
                    continue;
                }

                // Name falls back to the ID when the friendly name is blank. IsDefault needs a
                // non-empty default ID and an ordinal, case-sensitive match.
                devices.Add(new AudioDevice
                {
                    Name = string.IsNullOrWhiteSpace(endpoint.FriendlyName)
                        ? endpoint.Id
                        : endpoint.FriendlyName,
                    Path = endpoint.Id,
                    IsInput = flow == DataFlow.Capture,
                    IsDefault = !string.IsNullOrEmpty(defaultId)
                        && string.Equals(
                            endpoint.Id,
                            defaultId,
                            StringComparison.Ordinal),
                });
            }

            var defaultIsRepresented = devices.Exists(
                device => device.IsDefault);
            var status = WasapiEndpointEnumerationStatus.Available;
            var reasons = new List<string>(3);

            if (idAbsentCount > 0)
            {
                status = WasapiEndpointEnumerationStatus.Degraded;
                reasons.Add(
                    $"{idAbsentCount} endpoint(s) had no exact IMMDevice ID.");
            }

            // A lookup failure is reported in place of the missing-default and unmatched-default
            // checks, since no default ID was obtained.
            if (defaultLookupReason != null)
            {
                status = WasapiEndpointEnumerationStatus.Degraded;
                reasons.Add(defaultLookupReason);
            }
            else
            {
                if (string.IsNullOrEmpty(defaultId))
                {
                    status = WasapiEndpointEnumerationStatus.Degraded;
                    reasons.Add(
                        "Windows did not report a Role.Multimedia default "
                        + $"{flow} endpoint.");
                }
                else if (!defaultIsRepresented)
                {
                    status = WasapiEndpointEnumerationStatus.Degraded;
                    reasons.Add(
                        "The exact default endpoint ID was absent from the "
                        + "active endpoint snapshot.");
                }
            }

            // Checked last so it overrides Degraded. For example, two endpoints that both have
            // blank IDs give Unavailable with count 0 and skipped 2, and the earlier reasons stay
            // in the joined text.
            if (devices.Count == 0)
            {
                status = WasapiEndpointEnumerationStatus.Unavailable;
                reasons.Add(
                    "No endpoint with a valid IMMDevice ID remained.");
            }

            // Reasons are joined with single spaces, and Reason is null when every check passed.
            PublishDiagnostic(
                new WasapiEndpointEnumerationDiagnostic(
                    flow,
                    status,
                    devices.Count,
                    idAbsentCount,
                    reasons.Count == 0
                        ? null
                        : string.Join(" ", reasons)));
            return devices;
        }
        catch (Exception exception)
        {
            // Whatever was listed before the throw, the published counts are zero and the reason
            // is the exception message.
            PublishDiagnostic(
                new WasapiEndpointEnumerationDiagnostic(
                    flow,
                    WasapiEndpointEnumerationStatus.Unavailable,
                    0,
                    0,
                    exception.Message));
            return Array.Empty<AudioDevice>();
        }
    }

    /// <summary>
    /// Routes by flow: Capture updates the input slot, and any other flow updates the output slot.
    /// </summary>
    private void PublishDiagnostic(
        WasapiEndpointEnumerationDiagnostic diagnostic)
    {
        if (diagnostic.Flow == DataFlow.Capture)
        {
            Volatile.Write(ref _inputDiagnostic, diagnostic);
            return;
        }

        Volatile.Write(ref _outputDiagnostic, diagnostic);
    }
}
