using Avalonia;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Tracks the lifecycle of an arbitrary number of active pointer contacts.
/// The first two contacts are the owning device session's navigation anchors;
/// later contacts remain available as independent annotation pointers.
/// </summary>
public sealed class MultiTouchState
{
    /// <summary>
    /// Current position of every active contact; its count is the finger count and decides draw
    /// versus gesture mode.
    /// </summary>
    private readonly Dictionary<PointerContactKey, Point> _pointers = new();
    /// <summary>
    /// Position at which each active contact went down; only the first accepted contact's entry is
    /// read, when the gesture frame forms.
    /// </summary>
    private readonly Dictionary<PointerContactKey, Point> _downPositions = new();

    private PointerContactKey? _firstAcceptedContact;
    private PointerContactKey _firstAnchor;
    private PointerContactKey _secondAnchor;
    private PointerContactKey? _thirdAnchor;
    private Point _firstDownPosition;
    private Point _secondDownPosition;
    private Point _firstStartPosition;
    private Point _secondStartPosition;
    private Point _firstCurrentPosition;
    private Point _secondCurrentPosition;
    private Point _thirdStartPosition;
    private Point _thirdCurrentPosition;
    private bool _hasGestureFrame;
    private bool _firstAnchorReleased;
    private bool _secondAnchorReleased;
    private bool _thirdAnchorReleased;

    private double _initialDistance;
    private double _previousAngle;
    private double _accumulatedRotationDegrees;
    private Point _previousCenter;
    private bool _gestureOwnedSequence;
    private bool _sequenceCompletionEmitted;
    private long _nextSequenceGeneration;
    /// <summary>
    /// Identifies the current sequence in the gesture frame; each new sequence takes the next value
    /// of _nextSequenceGeneration, so frames from two sequences never share a number.
    /// </summary>
    private long _sequenceGeneration;

    public int Count => _pointers.Count;

    /// <summary>One active pointer in a sequence not owned by a navigation gesture.</summary>
    public bool IsDrawMode => _pointers.Count == 1 && !_gestureOwnedSequence;

    /// <summary>Two pointers are admitted and neither anchor has ended the sequence.</summary>
    public bool IsGestureMode => _gestureOwnedSequence && !_firstAnchorReleased && !_secondAnchorReleased;

    public bool IsGestureOwnedSequence => _gestureOwnedSequence;

    public string? OwnerDeviceSessionId { get; private set; }

    public IReadOnlyDictionary<PointerContactKey, Point> Pointers => _pointers;

    /// <summary>Per-frame pan delta (midpoint displacement).</summary>
    public Point PanDelta { get; private set; }

    /// <summary>Per-frame rotation delta in degrees.</summary>
    public double RotationDelta { get; private set; }

    /// <summary>Scale ratio of the current anchor distance to the distance at gesture start.</summary>
    public double Scale { get; private set; } = 1.0;

    /// <summary>Current midpoint of the two anchors.</summary>
    public Point GestureCenter { get; private set; }

    public event Action<int>? FingerCountChanged;

    /// <summary>
    /// Registers a primary-button contact. Aggregate processing only requires
    /// the owning device and preserves contacts 3..N for annotation drawing.
    /// </summary>
    public PointerAdmissionResult PointerDown(PointerContactKey contact, Point position)
    {
        // A second down for an already tracked contact is refused so the dictionaries never throw
        // on Add and the anchors stay unchanged.
        if (_pointers.ContainsKey(contact))
            return new PointerAdmissionResult(false, PointerAdmissionStatus.DuplicateContact, false);

        // Once a sequence has started, only contacts from the same device session join it; the
        // owner is cleared only when the last contact lifts.
        if (_pointers.Count > 0
            && !string.Equals(OwnerDeviceSessionId, contact.DeviceSessionId, StringComparison.Ordinal))
        {
            return new PointerAdmissionResult(
                false,
                PointerAdmissionStatus.GestureOwnedByAnotherDevice,
                false);
        }

        if (_pointers.Count == 0)
        {
            OwnerDeviceSessionId = contact.DeviceSessionId;
            _firstAcceptedContact = contact;
            _sequenceCompletionEmitted = false;
            // Starting a sequence also drops any leftover gesture frame, so TryGetGestureFrame
            // reports nothing until a second contact arrives.
            _sequenceGeneration = ++_nextSequenceGeneration;
            ClearGestureFrame();
        }

        _pointers.Add(contact, position);
        _downPositions.Add(contact, position);

        // Each contact belongs to at most one frame anchor. Exactly two active
        // IDs define pan/rotate/zoom. The first owning contact is always slot 0
        // so carried state never jumps to whichever finger lifted first.
        var becameGesture = !_gestureOwnedSequence && _pointers.Count == 2;
        // Only the first time two contacts are down in a sequence forms the frame; a later return
        // to two contacts after a lift keeps the old anchors.
        if (becameGesture)
        {
            _gestureOwnedSequence = true;
            InitializeGestureAnchors(contact, position);
        }
        else if (_gestureOwnedSequence && _pointers.Count == 3)
        {
            // Only the contact that brings the count to three becomes the third anchor; a fourth
            // or later contact is tracked without an anchor slot.
            _thirdAnchor = contact;
            _thirdStartPosition = position;
            _thirdCurrentPosition = position;
            _thirdAnchorReleased = false;
        }

        if (_pointers.Count >= 2)
            FingerCountChanged?.Invoke(_pointers.Count);

        return new PointerAdmissionResult(true, PointerAdmissionStatus.Accepted, becameGesture);
    }

    /// <summary>Updates a contact; non-anchor contacts produce no gesture delta.</summary>
    public bool PointerMove(PointerContactKey contact, Point position)
    {
        if (!_pointers.ContainsKey(contact))
            return false;

        _pointers[contact] = position;

        // Before a frame exists a move only updates the stored position and leaves Scale, PanDelta
        // and RotationDelta as they were.
        if (!_hasGestureFrame)
            return true;

        if (contact == _firstAnchor && !_firstAnchorReleased)
            _firstCurrentPosition = position;
        else if (contact == _secondAnchor && !_secondAnchorReleased)
            _secondCurrentPosition = position;
        else if (contact == _thirdAnchor && !_thirdAnchorReleased)
            _thirdCurrentPosition = position;

        // After either main anchor lifts, deltas stay frozen for the rest of the sequence, even if
        // other contacts keep moving.
        if (_firstAnchorReleased || _secondAnchorReleased)
            return true;

        var distance = Distance(_firstCurrentPosition, _secondCurrentPosition);
        // Two anchors starting at the same point give a zero start distance, so Scale stays 1
        // rather than dividing by zero.
        Scale = _initialDistance > 1e-10
            ? distance / _initialDistance
            : 1.0;

        var center = Midpoint(_firstCurrentPosition, _secondCurrentPosition);
        PanDelta = new Point(center.X - _previousCenter.X, center.Y - _previousCenter.Y);
        GestureCenter = center;
        _previousCenter = center;

        var angleDegrees = AngleDegrees(_firstCurrentPosition, _secondCurrentPosition);
        var rotationStep = angleDegrees - _previousAngle;
        // Wraps the step into [-180, 180] so crossing the 0/360 seam counts as a small turn: 355
        // to 5 degrees gives +10, not -350.
        if (rotationStep > 180.0) rotationStep -= 360.0;
        if (rotationStep < -180.0) rotationStep += 360.0;
        _accumulatedRotationDegrees += rotationStep;

        // The public delta uses the opposite sign of the accumulated rotation.
        RotationDelta = -rotationStep;
        _previousAngle = angleDegrees;
        return true;
    }

    /// <summary>Removes a contact and reports sequence cleanup for clean-state tracking.</summary>
    public PointerReleaseResult PointerUp(PointerContactKey contact)
    {
        // An unknown contact leaves all state untouched and reports every flag as false.
        if (!_pointers.ContainsKey(contact))
            return new PointerReleaseResult(false, false, false, false, false);

        var wasGestureMode = IsGestureMode;
        var sequenceWasGestureOwned = _gestureOwnedSequence;
        // Tested before removal, while the anchor fields still name the contacts of the active
        // frame.
        var releasedGestureAnchor = _hasGestureFrame
            && (contact == _firstAnchor || contact == _secondAnchor);

        if (contact == _firstAnchor)
            _firstAnchorReleased = true;
        else if (contact == _secondAnchor)
            _secondAnchorReleased = true;
        else if (contact == _thirdAnchor)
            _thirdAnchorReleased = true;

        _pointers.Remove(contact);
        _downPositions.Remove(contact);

        // If an anchor leaves, expose a neutral delta for the current
        // update while preserving the observed phase transition.
        if (releasedGestureAnchor)
        {
            PanDelta = default;
            RotationDelta = 0.0;
        }

        if (_pointers.Count >= 2)
            FingerCountChanged?.Invoke(_pointers.Count);

        // Completion is emitted once after the final release. The owner is not
        // cleared until no active pointers remain.
        var sequenceCompleted = _pointers.Count == 0 && !_sequenceCompletionEmitted;
        // The completion flag stays set until the next first contact, so a stray release after
        // completion cannot report a second completion.
        if (sequenceCompleted)
        {
            _sequenceCompletionEmitted = true;
            OwnerDeviceSessionId = null;
            _gestureOwnedSequence = false;
            _firstAcceptedContact = null;
            ResetGestureAccumulators();
            ClearGestureFrame();
            GestureCenter = default;
        }

        return new PointerReleaseResult(
            true,
            wasGestureMode,
            sequenceWasGestureOwned,
            sequenceCompleted,
            releasedGestureAnchor);
    }

    public bool Contains(PointerContactKey contact) => _pointers.ContainsKey(contact);

    /// <summary>
    /// Rebases the accumulated totals onto the current pointer positions
    /// (used when the render pipeline signals that accumulated values
    /// were cleared, e.g. subject changes).
    /// </summary>
    public void ResetGesture()
    {
        // Does nothing once an anchor has lifted, since current positions then no longer describe
        // a live pair.
        if (_hasGestureFrame && !_firstAnchorReleased && !_secondAnchorReleased)
        {
            _previousAngle = AngleDegrees(_firstCurrentPosition, _secondCurrentPosition);
            _previousCenter = Midpoint(_firstCurrentPosition, _secondCurrentPosition);
            Scale = 1.0;
            PanDelta = default;
            RotationDelta = 0.0;
            _accumulatedRotationDegrees = 0.0;
            GestureCenter = _previousCenter;
        }
    }

    /// <summary>
    /// Rebases the frozen gesture anchors to the current positions without
    /// clearing downstream pan/rotation/scale accumulators. Use this after a
    /// shared two-finger start has settled but before hit-testing has chosen a
    /// subject, so the selected subject receives the same-frame delta with its
    /// own previous transform baseline.
    /// </summary>
    public void RebaseGestureAnchors()
    {
        // Unlike ResetGesture this also moves the start positions and the initial distance, so
        // Scale is measured from here on.
        if (!_hasGestureFrame || _firstAnchorReleased || _secondAnchorReleased)
            return;

        _firstStartPosition = _firstCurrentPosition;
        _secondStartPosition = _secondCurrentPosition;
        if (_thirdAnchor.HasValue && !_thirdAnchorReleased)
            _thirdStartPosition = _thirdCurrentPosition;
        _initialDistance = Distance(_firstStartPosition, _secondStartPosition);
        _previousAngle = AngleDegrees(_firstStartPosition, _secondStartPosition);
        _previousCenter = Midpoint(_firstStartPosition, _secondStartPosition);
        Scale = 1.0;
        PanDelta = default;
        RotationDelta = 0.0;
        _accumulatedRotationDegrees = 0.0;
        GestureCenter = _previousCenter;
    }

    internal bool TryGetGestureFrame(out MultiTouchGestureFrame frame)
    {
        if (!_hasGestureFrame)
        {
            frame = default;
            return false;
        }

        frame = new MultiTouchGestureFrame(
            _firstAnchor,
            _secondAnchor,
            _firstDownPosition,
            _secondDownPosition,
            _firstStartPosition,
            _secondStartPosition,
            _firstCurrentPosition,
            _secondCurrentPosition,
            _firstAnchorReleased,
            _secondAnchorReleased,
            _sequenceGeneration,
            _thirdAnchor,
            _thirdStartPosition,
            _thirdCurrentPosition,
            _thirdAnchorReleased,
            _accumulatedRotationDegrees);
        return true;
    }

    public void ResetAll()
    {
        _pointers.Clear();
        _downPositions.Clear();
        OwnerDeviceSessionId = null;
        _gestureOwnedSequence = false;
        _firstAcceptedContact = null;
        // Set to true so no completion is reported for the contacts discarded here; the next first
        // contact clears it again.
        _sequenceCompletionEmitted = true;
        ClearGestureFrame();
        ResetGestureAccumulators();
        GestureCenter = default;
        FingerCountChanged?.Invoke(0);
    }

    private void InitializeGestureAnchors(
        PointerContactKey secondContact,
        Point secondPosition)
    {
        // If the first contact is no longer tracked, no frame is formed, but the sequence still
        // counts as gesture owned.
        if (!_firstAcceptedContact.HasValue
            || !_pointers.TryGetValue(_firstAcceptedContact.Value, out var firstPosition)
            || !_downPositions.TryGetValue(_firstAcceptedContact.Value, out var firstDownPosition))
        {
            ClearGestureFrame();
            ResetGestureAccumulators();
            return;
        }

        // The earliest accepted contact always takes slot one, so anchor order follows touch
        // order, not which contact arrived second.
        _firstAnchor = _firstAcceptedContact.Value;
        _secondAnchor = secondContact;

        _firstDownPosition = firstDownPosition;
        _secondDownPosition = secondPosition;

        _firstStartPosition = firstPosition;
        _secondStartPosition = secondPosition;
        _firstCurrentPosition = firstPosition;
        _secondCurrentPosition = secondPosition;
        _firstAnchorReleased = false;
        _secondAnchorReleased = false;
        _thirdAnchor = null;
        _thirdStartPosition = default;
        _thirdCurrentPosition = default;
        _thirdAnchorReleased = false;
        _hasGestureFrame = true;

        _initialDistance = Distance(_firstStartPosition, _secondStartPosition);
        _previousAngle = AngleDegrees(_firstStartPosition, _secondStartPosition);
        _previousCenter = Midpoint(_firstStartPosition, _secondStartPosition);
        Scale = 1.0;
        PanDelta = default;
        RotationDelta = 0.0;
        _accumulatedRotationDegrees = 0.0;
        GestureCenter = _previousCenter;
    }

    private void ResetGestureAccumulators()
    {
        _initialDistance = 0.0;
        _previousAngle = 0.0;
        _previousCenter = default;
        Scale = 1.0;
        PanDelta = default;
        RotationDelta = 0.0;
        _accumulatedRotationDegrees = 0.0;
    }

    private void ClearGestureFrame()
    {
        _hasGestureFrame = false;
        _firstAnchor = default;
        _secondAnchor = default;
        _firstDownPosition = default;
        _secondDownPosition = default;
        _firstStartPosition = default;
        _secondStartPosition = default;
        _firstCurrentPosition = default;
        _secondCurrentPosition = default;
        _firstAnchorReleased = false;
        _secondAnchorReleased = false;
        _thirdAnchor = null;
        _thirdStartPosition = default;
        _thirdCurrentPosition = default;
        _thirdAnchorReleased = false;
    }

    private static double Distance(Point first, Point second)
    {
        var deltaX = second.X - first.X;
        var deltaY = second.Y - first.Y;
        return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
    }

    private static Point Midpoint(Point first, Point second)
        => new((first.X + second.X) / 2.0, (first.Y + second.Y) / 2.0);

    private static double AngleDegrees(Point first, Point second)
    {
        // Y is negated for screen coordinates whose Y grows downward; adding 180 maps Atan2's
        // (-180, 180] result into (0, 360].
        var deltaX = first.X - second.X;
        var deltaY = -(first.Y - second.Y);
        return (Math.Atan2(deltaX, deltaY) * (180.0 / Math.PI)) + 180.0;
    }
}
