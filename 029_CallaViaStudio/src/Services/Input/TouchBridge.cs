/*
 * Immutable carriers for touch broker data: a broker state with an optional error message, and the
 * event arguments for one pointer contact.
 */
using System;
using Avalonia;

namespace CallaVia.Studio.Services.Input;

internal readonly record struct TouchBrokerStatus(TouchBrokerState State, string? Error = null);

internal sealed class TouchBrokerContactEventArgs : EventArgs
{
    /// <summary>
    /// Every value is set once here and exposed through get-only properties, so no handler can
    /// change what later handlers see.
    /// </summary>
    public TouchBrokerContactEventArgs(
        uint pointerId,
        PhysicalPointerContactPhase phase,
        Point screenPosition,
        ulong timestamp,
        bool isPrimary)
    {
        PointerId = pointerId;
        Phase = phase;
        ScreenPosition = screenPosition;
        Timestamp = timestamp;
        IsPrimary = isPrimary;
    }

    public uint PointerId { get; }

    public PhysicalPointerContactPhase Phase { get; }

    public Point ScreenPosition { get; }

    public ulong Timestamp { get; }

    public bool IsPrimary { get; }
}
