namespace CallaVia.Studio.ScreenCapture;

public interface ICapturedWindowInputTargetSelector
{
    bool SetCapturedWindowInputTarget(CaptureWindowResolution resolution);

    /// <summary>
    /// Default interface method; backends that set input targets should override it so clearing
    /// actually takes effect.
    /// </summary>
    void ClearCapturedWindowInputTarget()
    {
        // Optional no-op by default: platform backends that cannot project input need not
        // implement trusted clear verification.
    }
}
