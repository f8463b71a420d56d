using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using Vortice.MediaFoundation;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

// Supplements DirectShow catalogs (whose per-value probing can stall on cameras
// with involuntary hold semantics, e.g. Logi Capture virtual devices) with the
// formats Media Foundation's capture source reports through a fresh reader.
//
// Hard rules here:
//  * Never touch a device a VideoDeviceSession may be driving. Detached sessions
//    are still retiring; probing their source while its reader controls a pending
//    driver read deadlocks in Shutdown and cascades through every later refresh.
//  * One fresh source + reader per device; the per-link cache makes repeats free.
[SupportedOSPlatform("windows")]
public static class MfFormatCatalog
{
    /// <summary>
    /// Appends Media Foundation native formats to each device's AvailableFormats; enumeration
    /// failure leaves the DirectShow formats unchanged.
    /// </summary>
    public static void AddMediaFoundationFormats(IReadOnlyList<Device> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        if (devices.Count == 0) return;
        List<MfDeviceEntry> activates;
        try { activates = MfInterop.EnumerateVideoCaptureDevices(); }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            Trace.TraceWarning($"[MfFormatCatalog] Media Foundation devices not enumerated (0x{ex.ResultCode.Code:X8}); DirectShow formats only.");
            return;
        }
        foreach (var device in devices)
        {
            var link = MfCapturePolicy.ResolveDeviceInstanceLink(device.Path, activates);
            if (link is null) continue; // not a Media Foundation device (or its link is unresolvable)
            IReadOnlyList<MfNativeType> nativeTypes;
            try { nativeTypes = NativeTypesOf(link, device.Path, device.Name); }
            catch (CameraDeviceAdmissionException) { continue; }
            var formats = MfCapturePolicy.MergeNativeFormats(device.AvailableFormats, nativeTypes);
            if (formats.Count != 0) device.AvailableFormats.AddRange(formats);
        }
    }

    private static readonly ConcurrentDictionary<string, IReadOnlyList<MfNativeType>> s_nativeTypes =
        new(StringComparer.OrdinalIgnoreCase);
    internal static IReadOnlyList<MfNativeType> NativeTypesOf(string symbolicLink, string? devicePath = null, string? deviceName = null)
    {
        // Keyed by link only, so the first caller's path and name decide the reservation lookup;
        // results, including empty ones from errors, are cached for the process lifetime.
        return s_nativeTypes.GetOrAdd(symbolicLink, static (link, state) =>
            ReadNativeTypes(link, state.DevicePath, state.DeviceName),
            (DevicePath: devicePath, DeviceName: deviceName));
    }

    private static IReadOnlyList<MfNativeType> ReadNativeTypes(string symbolicLink,
        string? devicePath, string? deviceName)
    {
        Stopwatch.GetTimestamp();
        try
        {
            return MfFormatProbe.Read(symbolicLink, owner =>
            {
                using (var attributes = MediaFactory.MFCreateAttributes(2))
                {
                    attributes.Set(CaptureDeviceAttributeKeys.SourceType,
                        CaptureDeviceAttributeKeys.SourceTypeVidcap).CheckError();
                    attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink,
                        symbolicLink).CheckError();
                    // Stored on the probe before the reader is made, so cleanup still shuts the
                    // source down if reader creation throws.
                    owner.Source = MediaFactory.MFCreateDeviceSource(attributes);
                }
                var reader = MediaFactory.MFCreateSourceReaderFromMediaSource(owner.Source);
                owner.Reader = reader;
                return MediaFoundationVideoSource.NativeTypes(reader);
            }, devicePath, deviceName);
        }
        catch (SharpGen.Runtime.SharpGenException ex) when (ex.ResultCode.Code ==
            MfInterop.MF_E_INVALIDMEDIATYPE)
        {
            return [];
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            Trace.TraceWarning($"[MfFormatCatalog] {symbolicLink}: native types unreadable (0x{ex.ResultCode.Code:X8}); DirectShow formats only.");
            return [];
        }
    }
}
