namespace CallaVia.Studio.ScreenCapture;

/// <summary>Presentation-neutral sink for pointer, wheel, key and text input on a captured Windows window.</summary>
public interface ICapturedWindowInputSink : ICapturedWindowPointerInputSink
{
    /// <summary>Maps a normalized point on the captured frame to the target's client coordinates.</summary>
    bool TryMapCapturedPointToClient(
        CapturedWindowInputTargetSnapshot target,
        double normalizedX,
        double normalizedY,
        out int clientX,
        out int clientY);

    CapturedWindowInputDispatchResult TryWheel(
        CapturedWindowInputTargetSnapshot target,
        int clientX,
        int clientY,
        CapturedWindowWheelAxis axis,
        int delta,
        CapturedWindowPointerModifiers modifiers);

    CapturedWindowInputDispatchResult TryNavigationKeyDown(
        CapturedWindowInputTargetSnapshot target,
        CapturedWindowNavigationKey key,
        bool isRepeat);

    CapturedWindowInputDispatchResult TryNavigationKeyUp(
        CapturedWindowInputTargetSnapshot target,
        CapturedWindowNavigationKey key);

    CapturedWindowInputDispatchResult TryPrintableText(
        CapturedWindowInputTargetSnapshot target,
        string text);

    /// <summary>Releases every key still held through this sink.</summary>
    CapturedWindowInputDispatchResult ReleasePressedKeys();

    /// <summary>Releases every held key and pointer button.</summary>
    CapturedWindowInputDispatchResult ReleasePressedInput();

    CapturedWindowInputTelemetrySnapshot GetInputTelemetrySnapshot();
}
