/*
 * Wraps the native window calls that captured-window input needs. These check that a window
 * exists, find its owning process and read its client size. They also resolve or map a pointer or
 * keyboard target under a root window, acquire and release a target identity, and post pointer,
 * wheel, key and text messages. Most calls report success as a bool and return a native error code
 * through an out parameter.
 */
namespace CallaVia.Studio.ScreenCapture;

/// <summary>Fakeable native boundary for captured-window pointer tests and tightly scoped P/Invoke.</summary>
internal interface ICapturedWindowPointerNativeApi
{
    bool IsWindow(nint windowHandle);

    bool TryGetProcessId(nint windowHandle, out int processId);

    bool TryGetClientSize(nint windowHandle, out int clientWidth, out int clientHeight);

    /// <summary>
    /// Resolve takes only a root client point, while Map also takes the expected message target.
    /// </summary>
    bool TryResolvePointerTarget(
        nint rootWindowHandle,
        int rootClientX,
        int rootClientY,
        out CapturedWindowNativePointerTarget target,
        out int nativeError);

    bool TryMapPointerTarget(
        nint rootWindowHandle,
        CapturedWindowNativeMessageTarget expectedTarget,
        int rootClientX,
        int rootClientY,
        out CapturedWindowNativePointerTarget target,
        out int nativeError);

    bool TryResolveKeyboardTarget(
        nint rootWindowHandle,
        CapturedWindowNativeMessageTarget preferredTarget,
        bool requirePreferredWindow,
        out CapturedWindowNativeMessageTarget target,
        out int nativeError);

    bool TryValidateMessageTarget(
        nint rootWindowHandle,
        CapturedWindowNativeMessageTarget target,
        out int nativeError);

    bool TryAcquireMessageTargetIdentity(
        nint rootWindowHandle,
        CapturedWindowNativeMessageTarget target,
        out CapturedWindowNativeMessageTarget acquiredTarget,
        out int nativeError);

    void ReleaseMessageTargetIdentity(CapturedWindowNativeMessageTarget target);

    bool TryPostPointerMessage(
        nint windowHandle,
        CapturedWindowPointerMessageKind kind,
        int clientX,
        int clientY,
        CapturedWindowPointerButtonState buttonState,
        CapturedWindowPointerModifiers modifiers,
        out int nativeError);

    /// <summary>
    /// Wheel messages take screen coordinates, whereas pointer messages take client coordinates, so
    /// this conversion sits between a client point and TryPostWheelMessage.
    /// </summary>
    bool TryClientToScreen(
        nint windowHandle,
        int clientX,
        int clientY,
        out int screenX,
        out int screenY,
        out int nativeError);

    bool TryPostWheelMessage(
        nint windowHandle,
        CapturedWindowWheelAxis axis,
        int screenX,
        int screenY,
        int delta,
        CapturedWindowPointerButtonState buttonState,
        CapturedWindowPointerModifiers modifiers,
        out int nativeError);

    bool TryResolveKey(int virtualKey, out CapturedWindowNativeKey key);

    bool TryPostKeyMessage(
        nint windowHandle,
        CapturedWindowNativeKey key,
        bool isKeyUp,
        bool wasPreviouslyDown,
        out int nativeError);

    /// <summary>
    /// Takes a single UTF-16 code unit, so a character outside the Basic Multilingual Plane needs
    /// one call per surrogate.
    /// </summary>
    bool TryPostTextMessage(nint windowHandle, char codeUnit, out int nativeError);
}
