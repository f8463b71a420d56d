/*
 * Carries one physical pointer contact to event handlers: its source, phase, screen position,
 * timestamp, eraser flag and optional direct scene surface bounds. Every value is fixed at
 * construction except Handled, which handlers can set to mark the contact.
 */
using Avalonia;
using Avalonia.Input;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

public sealed class PhysicalPointerContactEventArgs : EventArgs
{
    private bool _handled;

    public PhysicalPointerContactEventArgs(
        ScenePointerSource source,
        IPointer pointer,
        PhysicalPointerContactPhase phase,
        Point screenPosition,
        ulong timestamp,
        bool isEraser = false,
        Rect? directSceneSurfaceBounds = null)
    {
        // Pointer is the only argument checked for null; the eraser flag and bounds default to
        // false and null when omitted.
        ArgumentNullException.ThrowIfNull(pointer);
        Source = source;
        Pointer = pointer;
        Phase = phase;
        ScreenPosition = screenPosition;
        Timestamp = timestamp;
        IsEraser = isEraser;
        DirectSceneSurfaceBounds = directSceneSurfaceBounds;
    }

    public ScenePointerSource Source { get; }
    public IPointer Pointer { get; }
    public PhysicalPointerContactPhase Phase { get; }
    public Point ScreenPosition { get; }
    public ulong Timestamp { get; }
    public bool IsEraser { get; }
    public Rect? DirectSceneSurfaceBounds { get; }

    public bool Handled
    {
        get => _handled;
        set => _handled = value;
    }
}
