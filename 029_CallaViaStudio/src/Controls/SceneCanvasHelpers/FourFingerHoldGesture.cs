/*
 * PointerDown admits a contact only while fewer than four are tracked and the first contact's
 * device session, the chord interval and the spread limit all hold. A failed check invalidates the
 * attempt until Reset, which PointerUp runs when the last finger lifts. PointerMove updates
 * positions and rechecks stability. The caller polls TryRecognize with Stopwatch timestamps.
 * Gesture coordinates drive every check, while menu coordinates only produce the recognized
 * center.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Detects a stationary four-finger hold. The recognized center is the average of
/// the four contact positions. Unlike multi-finger drag state machines, no
/// unambiguous role assignment is required because every contact has one role.
/// </summary>
internal sealed class FourFingerHoldGesture
{
    internal const int RequiredContactCount = 4;
    /// <summary>
    /// Measured from the first contact's timestamp: all four fingers must land within one second of
    /// it.
    /// </summary>
    internal static readonly TimeSpan MaximumChordInterval = TimeSpan.FromMilliseconds(1000);
    internal static readonly TimeSpan RecognitionDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Upper bound after the chord completes; together with RecognitionDelay it gives a 300 to 1500
    /// ms recognition window.
    /// </summary>
    internal static readonly TimeSpan ActivationWindow = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Limit, in gesture coordinates, on the distance between a new contact and each tracked
    /// contact's current position; it is compared squared.
    /// </summary>
    internal const double MaximumContactSpread = 420;

    /// <summary>
    /// StartGesture is fixed at PointerDown and CurrentGesture follows moves; both feed the
    /// stability checks, while CurrentMenu only feeds the center.
    /// </summary>
    private readonly record struct Contact(Point StartGesture, Point CurrentGesture, Point CurrentMenu);

    private readonly Dictionary<PointerContactKey, Contact> _contacts = new();
    private string? _ownerDeviceSessionId;
    private long _firstContactTimestamp;
    /// <summary>
    /// Set when the fourth contact arrives; zero until then, which diagnostics report as null.
    /// </summary>
    private long _completeChordTimestamp;
    private bool _invalidated;
    private bool _recognized;
    private bool _movementWithinTolerance = true;
    /// <summary>
    /// Invalidate always overwrites this, while PointerMove only fills it when empty.
    /// </summary>
    private string? _invalidationReason;

    /// <summary>
    /// Armed needs exactly four contacts, no invalidation, no earlier recognition and movement
    /// within tolerance; HasCompleteChord drops the movement condition.
    /// </summary>
    internal bool IsArmed => !_invalidated && !_recognized && _movementWithinTolerance && _contacts.Count == RequiredContactCount;
    internal int ContactCount => _contacts.Count;
    internal bool HasCompleteChord => !_invalidated && !_recognized && _contacts.Count == RequiredContactCount;

    internal void PointerDown(PointerContactKey contact, Point position, long timestamp)
        => PointerDown(contact, position, position, timestamp);

    internal void PointerDown(
        PointerContactKey contact,
        Point gesturePosition,
        Point menuPosition,
        long timestamp)
    {
        // A repeated down for a tracked contact is ignored, and a fifth contact is dropped without
        // invalidating the hold.
        if (_contacts.ContainsKey(contact))
            return;

        if (_contacts.Count >= RequiredContactCount)
            return;

        // The first contact fixes the owning session and the start of the chord interval.
        if (_contacts.Count == 0)
        {
            _ownerDeviceSessionId = contact.DeviceSessionId;
            _firstContactTimestamp = timestamp;
        }

        if (!string.Equals(_ownerDeviceSessionId, contact.DeviceSessionId, StringComparison.Ordinal))
        {
            Invalidate("device-session-mismatch");
            return;
        }

        // A rejected contact is not added; later contacts may still be tracked, but IsArmed stays
        // false until Reset.
        if (!IsInsideChordInterval(timestamp))
        {
            Invalidate("chord-timeout");
            return;
        }

        if (!IsInsideContactSpread(gesturePosition))
        {
            Invalidate("contact-spread");
            return;
        }

        _contacts.Add(
            contact,
            new Contact(gesturePosition, gesturePosition, menuPosition));

        // This timestamp starts both RecognitionDelay and ActivationWindow.
        if (_contacts.Count == RequiredContactCount)
            _completeChordTimestamp = timestamp;
    }

    internal void PointerMove(
        PointerContactKey contact,
        Point position,
        double movementTolerance)
        => PointerMove(contact, position, position, movementTolerance);

    internal void PointerMove(
        PointerContactKey contact,
        Point gesturePosition,
        Point menuPosition,
        double movementTolerance)
    {
        // Moves for untracked or rejected contacts are ignored.
        if (!_contacts.TryGetValue(contact, out var tracked))
            return;

        _contacts[contact] = tracked with
        {
            CurrentGesture = gesturePosition,
            CurrentMenu = menuPosition
        };
        UpdateMovementTolerance(movementTolerance);
        // Movement failure is not an Invalidate: the flag is recomputed on every move, so
        // returning near the start re-arms the hold, while the reason stays recorded.
        if (!_movementWithinTolerance && _invalidationReason is null)
            _invalidationReason = "movement-tolerance";
    }

    internal void PointerUp(PointerContactKey contact)
    {
        // Lifting one finger doesn't invalidate; a later PointerDown can refill the chord, but the
        // chord interval still counts from the first contact.
        _contacts.Remove(contact);
        if (_contacts.Count == 0)
            Reset();
    }

    internal bool TryRecognize(out Point center)
    {
        if (!IsArmed)
        {
            center = default;
            return false;
        }

        // Example: menu points (0,0), (100,0), (0,100) and (100,100) sum to (200,200), giving
        // center (50,50).
        var x = 0d;
        var y = 0d;
        foreach (var contact in _contacts.Values)
        {
            x += contact.CurrentMenu.X;
            y += contact.CurrentMenu.Y;
        }

        center = new Point(x / RequiredContactCount, y / RequiredContactCount);
        // Marking the hold recognized clears IsArmed, so it fires once per Reset.
        _recognized = true;
        return true;
    }

    internal bool TryRecognize(long timestamp, out Point center)
    {
        // This overload needs at least RecognitionDelay and at most ActivationWindow since the
        // fourth contact; the overload without a timestamp skips both timing checks.
        if (!IsInsideRecognitionWindow(timestamp) || !HasRecognitionDelayElapsed(timestamp))
        {
            center = default;
            return false;
        }

        return TryRecognize(out center);
    }

    internal bool IsInsideRecognitionWindow(long timestamp)
    {
        if (!HasCompleteChord || timestamp < _completeChordTimestamp)
            return false;

        return timestamp - _completeChordTimestamp <= ToStopwatchTicks(ActivationWindow);
    }

    internal void CopyPointerIdsTo(HashSet<int> target)
    {
        // Clearing first leaves the target holding exactly the tracked pointer ids, cast to int.
        target.Clear();
        foreach (var contact in _contacts.Keys)
            target.Add((int)contact.PointerId);
    }

    internal FourFingerHoldDiagnosticSnapshot GetDiagnosticSnapshot(long timestamp)
    {
        return new FourFingerHoldDiagnosticSnapshot(
            _contacts.Count,
            IsArmed,
            HasCompleteChord,
            _invalidated,
            _movementWithinTolerance,
            _invalidationReason,
            GetElapsedMilliseconds(timestamp, _firstContactTimestamp),
            GetElapsedMilliseconds(timestamp, _completeChordTimestamp));
    }

    internal void Reset()
    {
        _contacts.Clear();
        _ownerDeviceSessionId = null;
        _firstContactTimestamp = 0;
        _completeChordTimestamp = 0;
        _invalidated = false;
        _recognized = false;
        _movementWithinTolerance = true;
        _invalidationReason = null;
    }

    private void Invalidate(string reason)
    {
        _invalidated = true;
        _invalidationReason = reason;
    }

    private static double? GetElapsedMilliseconds(long timestamp, long origin)
    {
        // An origin of zero means it was never set.
        if (origin == 0 || timestamp < origin)
            return null;

        return (timestamp - origin) * 1000d / System.Diagnostics.Stopwatch.Frequency;
    }

    private bool IsInsideChordInterval(long timestamp)
    {
        if (_contacts.Count == 0)
            return true;

        // A negative gap, from a timestamp older than the first contact, also fails.
        var elapsed = timestamp - _firstContactTimestamp;
        var tolerance = ToStopwatchTicks(MaximumChordInterval);
        return elapsed >= 0 && elapsed <= tolerance;
    }

    private bool HasRecognitionDelayElapsed(long timestamp)
    {
        if (timestamp < _completeChordTimestamp)
            return false;

        return timestamp - _completeChordTimestamp >= ToStopwatchTicks(RecognitionDelay);
    }

    private void UpdateMovementTolerance(double movementTolerance)
    {
        // A negative tolerance clamps to zero, which then allows no movement at all.
        var tolerance = Math.Max(0, movementTolerance);
        if (_contacts.Count == 0)
        {
            _movementWithinTolerance = true;
            return;
        }

        // The group center may drift up to twice the tolerance, and each contact's offset from the
        // center may change by at most the tolerance. Example with tolerance 10: four fingers
        // sliding 15 units right move the center 15, which is within 20, and leave every offset
        // unchanged, so the hold stays within tolerance.
        var origin = GetGestureCenter(useCurrent: false);
        var current = GetGestureCenter(useCurrent: true);
        var centerDeltaX = current.X - origin.X;
        var centerDeltaY = current.Y - origin.Y;
        var maximumCenterDistance = tolerance * 2;
        _movementWithinTolerance =
            centerDeltaX * centerDeltaX + centerDeltaY * centerDeltaY
                <= maximumCenterDistance * maximumCenterDistance;

        if (!_movementWithinTolerance)
            return;

        var maximumRelativeDistance = tolerance * tolerance;
        foreach (var contact in _contacts.Values)
        {
            var originDeltaX = contact.StartGesture.X - origin.X;
            var originDeltaY = contact.StartGesture.Y - origin.Y;
            var currentDeltaX = contact.CurrentGesture.X - current.X;
            var currentDeltaY = contact.CurrentGesture.Y - current.Y;
            var relativeDeltaX = currentDeltaX - originDeltaX;
            var relativeDeltaY = currentDeltaY - originDeltaY;
            if (relativeDeltaX * relativeDeltaX + relativeDeltaY * relativeDeltaY > maximumRelativeDistance)
            {
                _movementWithinTolerance = false;
                return;
            }
        }
    }

    private Point GetGestureCenter(bool useCurrent)
    {
        var x = 0d;
        var y = 0d;
        foreach (var contact in _contacts.Values)
        {
            var point = useCurrent ? contact.CurrentGesture : contact.StartGesture;
            x += point.X;
            y += point.Y;
        }

        // The only caller returns early on zero contacts, so the count here is never zero.
        return new Point(x / _contacts.Count, y / _contacts.Count);
    }

    private static long ToStopwatchTicks(TimeSpan duration) =>
        (long)(duration.TotalSeconds * System.Diagnostics.Stopwatch.Frequency);

    private bool IsInsideContactSpread(Point position)
    {
        var maximumDistance = MaximumContactSpread * MaximumContactSpread;
        foreach (var contact in _contacts.Values)
        {
            // A new contact is compared with where each tracked finger is now, not where it
            // started; with no contacts the loop passes trivially.
            var deltaX = position.X - contact.CurrentGesture.X;
            var deltaY = position.Y - contact.CurrentGesture.Y;
            if (deltaX * deltaX + deltaY * deltaY > maximumDistance)
                return false;
        }

        return true;
    }
}
