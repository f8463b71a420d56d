/*
 * Value types that pair a device route or drain outcome with a typed fallback reason, and whose
 * constructors reject inconsistent pairs. The four native publication routes must carry no reason,
 * and every other route must carry one. A drain result is successful exactly when its reason is
 * None.
 */
namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal readonly record struct MediaDeviceRouteDescriptor
{
    internal MediaDeviceRouteDescriptor(MediaDeviceRoute route, MediaDeviceFallbackReason fallbackReason)
    {
        // Only these four routes count as native publication; any other value, including one added
        // later, requires a fallback reason.
        var isNativePublication = route is MediaDeviceRoute.SharedD3D11
            or MediaDeviceRoute.ExternalMemory
            or MediaDeviceRoute.DecoderFrameCopy
            or MediaDeviceRoute.DownloadUpload;
        if (isNativePublication && fallbackReason != MediaDeviceFallbackReason.None)
            throw new ArgumentException("Native video publication cannot carry a fallback reason.", nameof(fallbackReason));
        if (!isNativePublication && fallbackReason == MediaDeviceFallbackReason.None)
            throw new ArgumentException($"{route} route requires a typed fallback reason.", nameof(fallbackReason));
        Route = route;
        FallbackReason = fallbackReason;
    }

    internal MediaDeviceRoute Route { get; }

    internal MediaDeviceFallbackReason FallbackReason { get; }
}

internal readonly record struct MediaDeviceDrainResult
{
    private MediaDeviceDrainResult(bool isSuccessful, MediaDeviceFallbackReason failureReason)
    {
        if (isSuccessful && failureReason != MediaDeviceFallbackReason.None)
            throw new ArgumentException("Successful drain cannot carry a failure reason.", nameof(failureReason));
        if (!isSuccessful && failureReason == MediaDeviceFallbackReason.None)
            throw new ArgumentException("Failed drain requires a typed reason.", nameof(failureReason));
        IsSuccessful = isSuccessful;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Creates a new value on each access, using the private constructor, which accepts a success
    /// only with no reason.
    /// </summary>
    internal static MediaDeviceDrainResult Succeeded => new(true, MediaDeviceFallbackReason.None);

    /// <summary>
    /// Passing MediaDeviceFallbackReason.None throws ArgumentException.
    /// </summary>
    internal static MediaDeviceDrainResult Failed(MediaDeviceFallbackReason reason) => new(false, reason);

    internal bool IsSuccessful { get; }

    internal MediaDeviceFallbackReason FailureReason { get; }
}
