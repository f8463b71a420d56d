namespace CallaVia.Studio.ScreenCapture;

/// <summary>Presentation-neutral sink for explicit pointer input on a captured Windows window.</summary>
public interface ICapturedWindowPointerInputSink : ICapturedWindowInputTargetSource
{
    /// <summary>Delivers a pointer move to the exact expected target.</summary>
    CapturedWindowPointerDispatchResult TryMove(
        CapturedWindowInputTargetSnapshot target,
        int clientX,
        int clientY,
        CapturedWindowPointerModifiers modifiers);

    /// <summary>Presses a basic mouse button on the exact expected target.</summary>
    CapturedWindowPointerDispatchResult TryPress(
        CapturedWindowInputTargetSnapshot target,
        int clientX,
        int clientY,
        CapturedWindowPointerButton button,
        int clickCount,
        CapturedWindowPointerModifiers modifiers);

    /// <summary>Releases a basic mouse button on the exact expected target.</summary>
    CapturedWindowPointerDispatchResult TryRelease(
        CapturedWindowInputTargetSnapshot target,
        int clientX,
        int clientY,
        CapturedWindowPointerButton button,
        CapturedWindowPointerModifiers modifiers);

    /// <summary>Releases every still-active button previously pressed through this public sink.</summary>
    CapturedWindowPointerDispatchResult ReleasePressedButtons();

    /// <summary>Gets the aggregate pointer telemetry for this sink lineage.</summary>
    CapturedWindowPointerTelemetrySnapshot GetTelemetrySnapshot();
}
