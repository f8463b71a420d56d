namespace CallaVia.Studio.VCamSource.Protocol;

/// <summary>
/// Named auto-reset event the producer sets after each published frame, so the camera source
/// wakes without polling. Named events exist only on Windows.
/// </summary>
public sealed class VCamFrameSync : IDisposable
{
    private readonly EventWaitHandle _frameReady;

    private VCamFrameSync(EventWaitHandle frameReady) => _frameReady = frameReady;

    public static VCamFrameSync Create(string eventName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        return new VCamFrameSync(new EventWaitHandle(false, EventResetMode.AutoReset, eventName));
    }

    public void Signal() => _frameReady.Set();

    public void Dispose() => _frameReady.Dispose();
}
