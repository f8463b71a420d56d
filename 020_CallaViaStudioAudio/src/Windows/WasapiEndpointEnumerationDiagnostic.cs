namespace CallaVia.Studio.Audio.Windows;

/// <summary>Native adapter enumeration outcome.</summary>
public enum WasapiEndpointEnumerationStatus
{
    /// <summary>No enumeration has completed.</summary>
    NotEnumerated,
    /// <summary>All active endpoints had exact IDs and a represented default.</summary>
    Available,
    /// <summary>WASAPI reported no active endpoint for this data-flow direction.</summary>
    NoActiveEndpoints,
    /// <summary>Some but not necessarily all endpoints were usable.</summary>
    Degraded,
    /// <summary>WASAPI could not provide a usable inventory.</summary>
    Unavailable,
}

/// <summary>Data-flow-specific native endpoint evidence.</summary>
public sealed record WasapiEndpointEnumerationDiagnostic(
    NAudio.CoreAudioApi.DataFlow Flow,
    WasapiEndpointEnumerationStatus Status,
    int EndpointCount,
    int SkippedEndpointCount,
    string? Reason);
