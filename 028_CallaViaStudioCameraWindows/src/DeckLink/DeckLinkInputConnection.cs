using System.Diagnostics;
using System.Runtime.Versioning;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// Validation and application of the explicit video-input connection. All
/// logic here but <see cref="Apply"/> is over plain values — the SDK mask and
/// the connection flags — so the mapping onto SDK bits is testable without a
/// board.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DeckLinkInputConnection
{
    /// <summary>
    /// The connectors surfaced to applications.
    /// </summary>
    internal const CameraVideoConnection Offered =
        CameraVideoConnection.Sdi
        | CameraVideoConnection.HdmiConsumer
        | CameraVideoConnection.OpticalSdi
        | CameraVideoConnection.Component
        | CameraVideoConnection.Composite
        | CameraVideoConnection.SVideo;

    /// <summary>
    /// The supported mask of a VideoInputConnections attribute value, trimmed
    /// to the connectors this vocabulary surfaces.
    /// </summary>
    internal static CameraVideoConnection Supported(long attribute) =>
        (CameraVideoConnection)attribute & Offered;

    /// <summary>
    /// The connection to apply: <paramref name="requested"/> when it is one
    /// single connector the device lists, otherwise <see cref="CameraVideoConnection.DeviceDefault"/>
    /// (leave the device's own connector in place).
    /// </summary>
    internal static CameraVideoConnection ToApply(
        CameraVideoConnection requested,
        CameraVideoConnection supported) =>
        requested is CameraVideoConnection.DeviceDefault
            || (requested & supported) != requested
            || !IsSingle(requested)
            ? CameraVideoConnection.DeviceDefault
            : requested;

    /// <summary>Human label for a connection, for logs and diagnostics.</summary>
    internal static string Name(CameraVideoConnection connection) => connection switch
    {
        CameraVideoConnection.Sdi => "SDI",
        CameraVideoConnection.HdmiConsumer => "HDMI",
        CameraVideoConnection.OpticalSdi => "Optical SDI",
        CameraVideoConnection.Component => "Component",
        CameraVideoConnection.Composite => "Composite",
        CameraVideoConnection.SVideo => "S-Video",
        _ => string.Empty,
    };

    /// <summary>
    /// This is a power-of-two test, true only when at most one bit is set. Zero also passes it,
    /// which is why ToApply rules out DeviceDefault first.
    /// </summary>
    private static bool IsSingle(CameraVideoConnection connection) =>
        ((int)connection & ((int)connection - 1)) == 0;

    /// <summary>
    /// Applies the requested connection on the opened device and returns the
    /// value now in effect. A device that cannot switch — or a request that is
    /// not exactly one listed connector — leaves VideoInputConnection untouched.
    /// The reported value is the device's, masked to the offered connectors, or
    /// DeviceDefault when it cannot be read.
    /// </summary>
    internal static CameraVideoConnection Apply(ComRef<IDeckLink> device, CameraVideoConnection requested, string name)
    {
        // A device without the configuration interface cannot report or switch its connector, so
        // DeviceDefault is returned.
        var configuration = device.As<IDeckLinkConfiguration>();
        if (configuration is null)
        {
            return CameraVideoConnection.DeviceDefault;
        }

        var profile = device.As<IDeckLinkProfileAttributes>();
        // When the attribute is unreadable, supported is DeviceDefault. ToApply then falls back
        // for any specific request, because no requested bit can be a subset of it.
        CameraVideoConnection supported = profile is not null
            && profile.GetInt(BMDDeckLinkAttributeID.VideoInputConnections, out long attribute) is 0
                ? Supported(attribute)
                : CameraVideoConnection.DeviceDefault;

        CameraVideoConnection toApply = ToApply(requested, supported);
        // A specific request that was refused is logged, and nothing is written to the device.
        if (requested is not CameraVideoConnection.DeviceDefault && toApply is CameraVideoConnection.DeviceDefault)
        {
            Trace.TraceWarning($"[DeckLinkVideoSource] {name}: no {Name(requested)} connector (inputs: {supported}); the device's own connector stays.");
        }
        else if (toApply is not CameraVideoConnection.DeviceDefault)
        {
            // A failed switch is only logged. The effective connector is still read back below, so
            // the caller sees what is really active.
            int setHResult = configuration.SetInt(BMDDeckLinkConfigurationID.VideoInputConnection, (int)toApply);
            if (setHResult != DeckLinkInterfaces.S_OK)
            {
                Trace.TraceWarning($"[DeckLinkVideoSource] {name}: switching the input to {Name(toApply)} failed (0x{setHResult:X8}); the device's own connector stays.");
            }
        }

        // The device value is masked to the offered connectors, so any bit outside this vocabulary
        // reads as absent.
        return configuration.GetInt(BMDDeckLinkConfigurationID.VideoInputConnection, out long effective) is DeckLinkInterfaces.S_OK
            ? (CameraVideoConnection)((int)effective & (int)Offered)
            : CameraVideoConnection.DeviceDefault;
    }
}
