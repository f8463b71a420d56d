namespace CallaVia.Studio.ScreenCapture;

// Immutable selection-time observation of a target window. It is distinct
// from the ledger's public CapturedWindowInputTargetSnapshot.
internal readonly record struct CapturedWindowInputTargetObservation(
    nint WindowHandle,
    int ProcessId,
    int ClientWidth,
    int ClientHeight)
{
    /// <summary>
    /// Same identity checks Select applies before accepting a target.
    /// </summary>
    public bool IsValid =>
        WindowHandle != IntPtr.Zero && ProcessId > 0 && ClientWidth > 0 && ClientHeight > 0;
}
