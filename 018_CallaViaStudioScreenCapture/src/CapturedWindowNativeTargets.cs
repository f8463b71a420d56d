namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// A native window that receives posted messages, identified by handle, owning process and thread
/// so a recycled handle is not mistaken for the original window.
/// </summary>
internal readonly record struct CapturedWindowNativeMessageTarget(
    nint WindowHandle,
    int ProcessId,
    int ThreadId)
{
    public bool IsValid => WindowHandle != nint.Zero && ProcessId > 0;
}

/// <summary>The window under a root-client point and that point in the window's own client coordinates.</summary>
internal readonly record struct CapturedWindowNativePointerTarget(
    CapturedWindowNativeMessageTarget Target,
    int ClientX,
    int ClientY);

/// <summary>A virtual key with the scan code and extended flag that its key messages carry.</summary>
internal readonly record struct CapturedWindowNativeKey(
    int VirtualKey,
    int ScanCode,
    bool IsExtended);
