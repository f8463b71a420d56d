/*
 * Stands in for the native window layer in the capture tests. It keeps a table of handles with
 * process id and client size, and records each message posted as a short text line. Tests change
 * the table to simulate closed, recycled or resized windows. Setting FailPosts makes every post
 * fail and record nothing. Target resolution always points at the root window itself, with
 * unchanged client coordinates.
 */
using CallaVia.Studio.ScreenCapture;

namespace CallaVia.Studio.Tests.ScreenCapture;

/// <summary>Windows by handle with their process id and client size; records the posted messages.</summary>
internal sealed class FakeWindowNative : ICapturedWindowPointerNativeApi
{
    /// <summary>
    /// A handle counts as present only while it is a key here. A process id of 0 stands for no
    /// process.
    /// </summary>
    public Dictionary<nint, (int Pid, int Width, int Height)> Windows { get; } = [];
    public List<string> Posted { get; } = [];
    public bool FailPosts { get; set; }

    public bool IsWindow(nint windowHandle) => Windows.ContainsKey(windowHandle);

    public bool TryGetProcessId(nint windowHandle, out int processId)
    {
        // A missing handle yields process id 0, which reports failure.
        processId = Windows.TryGetValue(windowHandle, out var w) ? w.Pid : 0;
        return processId > 0;
    }

    public bool TryGetClientSize(nint windowHandle, out int clientWidth, out int clientHeight)
    {
        // On a miss TryGetValue yields the default tuple, so the size comes back as 0x0 and the
        // zero process id reports failure.
        Windows.TryGetValue(windowHandle, out var w);
        (clientWidth, clientHeight) = (w.Width, w.Height);
        return w.Pid > 0;
    }

    /// <summary>
    /// The indexer throws for an unknown handle, so pointer and keyboard resolution of a removed
    /// window fails with an exception rather than returning false.
    /// </summary>
    private CapturedWindowNativeMessageTarget Target(nint handle) => new(handle, Windows[handle].Pid, 1);

    public bool TryResolvePointerTarget(nint rootWindowHandle, int rootClientX, int rootClientY,
        out CapturedWindowNativePointerTarget target, out int nativeError)
    {
        // Resolution never descends into child windows. It always targets the root window at the
        // same client coordinates.
        target = new(Target(rootWindowHandle), rootClientX, rootClientY);
        nativeError = 0;
        return true;
    }

    public bool TryMapPointerTarget(nint rootWindowHandle, CapturedWindowNativeMessageTarget expectedTarget,
        int rootClientX, int rootClientY, out CapturedWindowNativePointerTarget target, out int nativeError)
    {
        target = new(expectedTarget, rootClientX, rootClientY);
        nativeError = 0;
        // Mapping succeeds only while the expected window is still present in the table.
        return IsWindow(expectedTarget.WindowHandle);
    }

    public bool TryResolveKeyboardTarget(nint rootWindowHandle, CapturedWindowNativeMessageTarget preferredTarget,
        bool requirePreferredWindow, out CapturedWindowNativeMessageTarget target, out int nativeError)
    {
        // The preferred target and the requirePreferredWindow flag are ignored. Keyboard input
        // always goes to the root window.
        target = Target(rootWindowHandle);
        nativeError = 0;
        return true;
    }

    public bool TryValidateMessageTarget(nint rootWindowHandle, CapturedWindowNativeMessageTarget target, out int nativeError)
    {
        nativeError = 0;
        return IsWindow(target.WindowHandle);
    }

    public bool TryAcquireMessageTargetIdentity(nint rootWindowHandle, CapturedWindowNativeMessageTarget target,
        out CapturedWindowNativeMessageTarget acquiredTarget, out int nativeError)
    {
        // Identity acquisition passes the target straight through, and release does nothing, so no
        // identity state is kept.
        acquiredTarget = target;
        nativeError = 0;
        return true;
    }

    public void ReleaseMessageTargetIdentity(CapturedWindowNativeMessageTarget target)
    {
    }

    public bool TryPostPointerMessage(nint windowHandle, CapturedWindowPointerMessageKind kind, int clientX, int clientY,
        CapturedWindowPointerButtonState buttonState, CapturedWindowPointerModifiers modifiers, out int nativeError) =>
        Post($"{kind} {clientX},{clientY}", out nativeError);

    public bool TryClientToScreen(nint windowHandle, int clientX, int clientY, out int screenX, out int screenY, out int nativeError)
    {
        (screenX, screenY, nativeError) = (clientX, clientY, 0);
        return true;
    }

    public bool TryPostWheelMessage(nint windowHandle, CapturedWindowWheelAxis axis, int screenX, int screenY, int delta,
        CapturedWindowPointerButtonState buttonState, CapturedWindowPointerModifiers modifiers, out int nativeError) =>
        Post($"Wheel {delta}", out nativeError);

    public bool TryResolveKey(int virtualKey, out CapturedWindowNativeKey key)
    {
        // Every virtual key resolves, mapped to itself.
        key = new(virtualKey, virtualKey, false);
        return true;
    }

    public bool TryPostKeyMessage(nint windowHandle, CapturedWindowNativeKey key, bool isKeyUp, bool wasPreviouslyDown,
        out int nativeError) => Post($"{(isKeyUp ? "KeyUp" : "KeyDown")} {key.VirtualKey}", out nativeError);

    /// <summary>
    /// One message per UTF-16 code unit, so a surrogate pair produces two entries.
    /// </summary>
    public bool TryPostTextMessage(nint windowHandle, char codeUnit, out int nativeError) => Post($"Char {codeUnit}", out nativeError);

    private bool Post(string message, out int nativeError)
    {
        // While FailPosts is set, every post returns false with a nonzero native error and records
        // nothing.
        nativeError = FailPosts ? 1400 : 0;
        if (!FailPosts) Posted.Add(message);
        return !FailPosts;
    }
}
