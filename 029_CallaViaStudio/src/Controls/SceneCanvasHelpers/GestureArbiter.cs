/*
 * Decides who owns a multi-touch sequence on the scene canvas. When it owns a swipe, it checks
 * every movement frame and turns a finished horizontal swipe into next-slide or previous-slide
 * navigation. Start or StartThreeFingerSwipe captures the contact keys, the generation and the
 * start points. Update then passes each new frame to EvaluateSwipeFrame, Release reports the
 * outcome once the sequence is complete, and Cancel ends it with no result. The state moves Idle →
 * Tracking → Draining (after the anchor lifts) → Completed or Cancelled, and a rejection stays in
 * force until the next start.
 */
using Avalonia;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// SelectOwner reads these inputs to choose the owner, and Frame also seeds the contact keys and
/// start points. SwipeSlop is the distance every finger must travel before a frame can count as a
/// swipe.
/// </summary>
internal readonly record struct GestureStartSnapshot(
    GestureToolKind Tool,
    GestureTargetKind TargetKind,
    bool IsSelectionPinchEnabled,
    bool IsSwipeNavigationEnabled,
    double SwipeSlop,
    MultiTouchGestureFrame Frame);

/// <summary>
/// Direction is None unless a swipe has been accepted and not rejected. Progress lies between 0 and
/// 1.
/// </summary>
internal readonly record struct GestureUpdateResult(
    GestureSwipeDirection Direction,
    double Progress,
    bool IsRejected);

internal sealed class GestureArbiter
{
    private GestureSwipeDirection _acceptedDirection = GestureSwipeDirection.None;
    /// <summary>
    /// Current points start equal to the start points, and each accepted frame overwrites them.
    /// Displacement is always measured from the start points.
    /// </summary>
    private Point _firstStartPosition;
    private Point _secondStartPosition;
    private Point _firstCurrentPosition;
    private Point _secondCurrentPosition;
    /// <summary>
    /// Third-contact points are stored even for a two-finger sequence, but they are only read when
    /// _thirdContact has a value.
    /// </summary>
    private Point _thirdStartPosition;
    private Point _thirdCurrentPosition;
    private PointerContactKey _firstContact;
    private PointerContactKey _secondContact;
    private PointerContactKey? _thirdContact;
    /// <summary>
    /// The contact keys and this generation identify the sequence. A frame whose keys or generation
    /// differ rejects the swipe.
    /// </summary>
    private long _sequenceGeneration;
    private double _swipeSlop;
    private double _progress;
    /// <summary>
    /// Once set, _swipeAccepted survives later invalid frames. _swipeRejected ends the swipe until
    /// the next start. _terminalResultEmitted makes Release report an outcome at most once.
    /// </summary>
    private bool _swipeAccepted;
    private bool _swipeRejected;
    private bool _gestureAnchorReleased;
    private bool _terminalResultEmitted;

    public GestureOwner Owner { get; private set; }
    public GestureArbiterState State { get; private set; } = GestureArbiterState.Idle;
    public GestureSwipeDirection Direction => _swipeAccepted && !_swipeRejected
        ? _acceptedDirection
        : GestureSwipeDirection.None;
    public double Progress => _progress;
    public bool IsRejected => _swipeRejected;

    public GestureOwner Start(in GestureStartSnapshot snapshot)
    {
        // A second start during Tracking or Draining is ignored and returns the existing owner, so
        // the gesture cannot be reassigned mid-sequence.
        if (State is GestureArbiterState.Tracking or GestureArbiterState.Draining)
            return Owner;

        ResetForStart(snapshot.Frame, snapshot.SwipeSlop);
        Owner = SelectOwner(snapshot);
        State = GestureArbiterState.Tracking;
        return Owner;
    }

    public GestureUpdateResult Update(in MultiTouchGestureFrame frame)
    {
        // Non-swipe owners, and every state other than Tracking (including Draining), get the
        // current result unchanged.
        if (State != GestureArbiterState.Tracking || Owner != GestureOwner.SwipeTracking)
            return CurrentUpdateResult();
        // A frame from another sequence, a lifted anchor, or a non-finite current point rejects
        // the swipe outright instead of being skipped.
        if (!FrameMatches(frame) || frame.FirstAnchorReleased || frame.SecondAnchorReleased ||
            (_thirdContact.HasValue && frame.ThirdAnchorReleased) ||
            !IsFinite(frame.FirstCurrentPosition) || !IsFinite(frame.SecondCurrentPosition) ||
            (_thirdContact.HasValue && !IsFinite(frame.ThirdCurrentPosition)))
        {
            RejectSwipe();
            return CurrentUpdateResult();
        }

        _firstCurrentPosition = frame.FirstCurrentPosition;
        _secondCurrentPosition = frame.SecondCurrentPosition;
        if (_thirdContact.HasValue) _thirdCurrentPosition = frame.ThirdCurrentPosition;
        EvaluateSwipeFrame();
        return CurrentUpdateResult();
    }

    public GestureOwner StartThreeFingerSwipe(in MultiTouchGestureFrame frame, bool isEnabled, double swipeSlop)
    {
        // Unlike Start, this does not check State, so it replaces any gesture being tracked. An
        // unusable third contact, bad geometry or a bad slop still leaves the gesture tracked, but
        // owned by Consume.
        ResetForStart(frame, swipeSlop);
        Owner = isEnabled && frame.ThirdContact.HasValue && IsFinite(frame.ThirdStartPosition)
                && HasValidStartGeometry(frame) && double.IsFinite(swipeSlop) && swipeSlop > 0
            ? GestureOwner.SwipeTracking
            : GestureOwner.Consume;
        State = GestureArbiterState.Tracking;
        return Owner;
    }

    public GestureNavigationResult Release(bool releasedGestureAnchor, bool isSequenceComplete)
    {
        if (State is GestureArbiterState.Idle or GestureArbiterState.Completed or
            GestureArbiterState.Cancelled)
            return GestureNavigationResult.None;
        // Lifting the anchor moves to Draining, which stops Update. isSequenceComplete may arrive
        // in this call or a later one.
        if (releasedGestureAnchor)
        {
            _gestureAnchorReleased = true;
            State = GestureArbiterState.Draining;
        }
        if (!isSequenceComplete || _terminalResultEmitted)
            return GestureNavigationResult.None;

        _terminalResultEmitted = true;
        State = GestureArbiterState.Completed;
        // Navigation needs all four conditions: swipe ownership, an anchor release in this or an
        // earlier call, an accepted direction, and no rejection. Otherwise the sequence completes
        // with None.
        return Owner == GestureOwner.SwipeTracking && _gestureAnchorReleased && _swipeAccepted && !_swipeRejected
            ? ResolveNavigation(_acceptedDirection)
            : GestureNavigationResult.None;
    }

    /// <summary>
    /// Maps Left to NextSlide and Right to PreviousSlide; None gives None.
    /// </summary>
    internal static GestureNavigationResult ResolveNavigation(GestureSwipeDirection direction) => direction switch
    {
        GestureSwipeDirection.Left => GestureNavigationResult.NextSlide,
        GestureSwipeDirection.Right => GestureNavigationResult.PreviousSlide,
        _ => GestureNavigationResult.None,
    };

    public void Cancel()
    {
        if (State is GestureArbiterState.Completed or GestureArbiterState.Cancelled)
            return;
        // Marking the result as emitted and moving to Cancelled makes any later Release return
        // None.
        _terminalResultEmitted = true;
        _progress = 0;
        _swipeAccepted = false;
        _acceptedDirection = GestureSwipeDirection.None;
        State = GestureArbiterState.Cancelled;
    }

    private void ResetForStart(in MultiTouchGestureFrame frame, double swipeSlop)
    {
        _firstContact = frame.FirstContact;
        _secondContact = frame.SecondContact;
        _thirdContact = frame.ThirdContact;
        _sequenceGeneration = frame.SequenceGeneration;
        _firstStartPosition = frame.FirstStartPosition;
        _secondStartPosition = frame.SecondStartPosition;
        _firstCurrentPosition = frame.FirstStartPosition;
        _secondCurrentPosition = frame.SecondStartPosition;
        _thirdStartPosition = frame.ThirdStartPosition;
        _thirdCurrentPosition = frame.ThirdStartPosition;
        _swipeSlop = swipeSlop;
        _progress = 0;
        _acceptedDirection = GestureSwipeDirection.None;
        _swipeAccepted = false;
        _swipeRejected = false;
        _gestureAnchorReleased = false;
        _terminalResultEmitted = false;
    }

    private static GestureOwner SelectOwner(in GestureStartSnapshot snapshot)
    {
        if (!HasValidStartGeometry(snapshot.Frame))
            return GestureOwner.Consume;
        // Arms are tried in order. On Interact, a media or camera pinch target wins before swipe
        // is considered. Swipe also needs the feature enabled, an empty-canvas target and a finite
        // positive slop. Everything else, including bad start geometry, goes to Consume.
        return snapshot.Tool switch
        {
            GestureToolKind.Selection when snapshot.IsSelectionPinchEnabled &&
                snapshot.TargetKind == GestureTargetKind.SelectionPinchEligible => GestureOwner.SelectionPinch,
            GestureToolKind.Interact when snapshot.TargetKind is GestureTargetKind.MediaPinchCandidate
                or GestureTargetKind.CameraPinchCandidate => GestureOwner.InteractivePinch,
            GestureToolKind.Interact when snapshot.IsSwipeNavigationEnabled &&
                snapshot.TargetKind == GestureTargetKind.EmptyCanvas &&
                double.IsFinite(snapshot.SwipeSlop) && snapshot.SwipeSlop > 0 => GestureOwner.SwipeTracking,
            _ => GestureOwner.Consume,
        };
    }

    private void EvaluateSwipeFrame()
    {
        double firstDx = _firstCurrentPosition.X - _firstStartPosition.X;
        double secondDx = _secondCurrentPosition.X - _secondStartPosition.X;
        double firstDy = _firstCurrentPosition.Y - _firstStartPosition.Y;
        double secondDy = _secondCurrentPosition.Y - _secondStartPosition.Y;
        double thirdDx = _thirdCurrentPosition.X - _thirdStartPosition.X;
        double thirdDy = _thirdCurrentPosition.Y - _thirdStartPosition.Y;
        double contactCount = _thirdContact.HasValue ? 3d : 2d;
        // Movement is the mean displacement over the active contacts; for example, dx values of
        // -30 and -24 give movementX -27.
        double movementX = (firstDx + secondDx + (_thirdContact.HasValue ? thirdDx : 0)) / contactCount;
        double movementY = (firstDy + secondDy + (_thirdContact.HasValue ? thirdDy : 0)) / contactCount;
        double absoluteMoveX = System.Math.Abs(movementX);
        double absoluteMoveY = System.Math.Abs(movementY);
        double firstDistance = System.Math.Sqrt(firstDx * firstDx + firstDy * firstDy);
        double secondDistance = System.Math.Sqrt(secondDx * secondDx + secondDy * secondDy);
        double thirdDistance = System.Math.Sqrt(thirdDx * thirdDx + thirdDy * thirdDy);
        double startDistance = Distance(_firstStartPosition, _secondStartPosition);
        // This is the change in spacing between the first two fingers. A pinch changes the
        // spacing, so a swipe's mean horizontal travel must exceed it.
        double centroidScaleChange = System.Math.Abs(
            Distance(_firstCurrentPosition, _secondCurrentPosition) - startDistance);
        bool hasDistance = firstDistance >= _swipeSlop && secondDistance >= _swipeSlop &&
                           (!_thirdContact.HasValue || thirdDistance >= _swipeSlop);
        // Until every finger has moved by at least the slop, the frame is undecided. Progress
        // stays 0 unless an earlier frame was accepted.
        if (!hasDistance)
        {
            if (!_swipeAccepted) _progress = 0;
            return;
        }

        // A zero dx on any finger fails this test.
        bool sameDirection = firstDx != 0 && secondDx != 0 &&
                             System.Math.Sign(firstDx) == System.Math.Sign(secondDx) &&
                             (!_thirdContact.HasValue || (thirdDx != 0 &&
                                System.Math.Sign(firstDx) == System.Math.Sign(thirdDx)));
        bool dominantHorizontal = System.Math.Abs(firstDx) >= _swipeSlop && System.Math.Abs(secondDx) >= _swipeSlop &&
                                  System.Math.Abs(firstDx) > System.Math.Abs(firstDy) &&
                                  System.Math.Abs(secondDx) > System.Math.Abs(secondDy) &&
                                  (!_thirdContact.HasValue || (System.Math.Abs(thirdDx) >= _swipeSlop &&
                                     System.Math.Abs(thirdDx) > System.Math.Abs(thirdDy)));
        // Example with slop 10, starts (0,0) and (50,0), and currents (-30,4) and (26,-2). The
        // spacing grows from 50 to about 56.3, a change of 6.3. |movementX| 27 exceeds both
        // |movementY| 1 and 6.3, so the frame is valid.
        bool centroidInvariant = absoluteMoveX > absoluteMoveY && absoluteMoveX > centroidScaleChange;
        bool valid = sameDirection && dominantHorizontal && centroidInvariant;
        if (!valid)
        {
            // After acceptance, a later invalid frame is ignored and the accepted direction is
            // kept.
            if (_swipeAccepted) return;
            RejectSwipe();
            return;
        }

        // A later valid frame can flip the direction, and Release uses the last one accepted.
        var direction = movementX < 0
            ? GestureSwipeDirection.Left
            : GestureSwipeDirection.Right;
        _swipeAccepted = true;
        _acceptedDirection = direction;
        // Takes the smallest |dx| divided by the slop, clamped to 0..1; in the example, min(30,
        // 24) / 10 = 2.4, which clamps to 1. Because the horizontal test already requires every
        // |dx| ≥ slop, an accepted frame always reaches 1. With no third contact, double.MaxValue
        // drops out of the Min.
        _progress = System.Math.Clamp(System.Math.Min(System.Math.Min(System.Math.Abs(firstDx),
            System.Math.Abs(secondDx)), _thirdContact.HasValue
                ? System.Math.Abs(thirdDx) : double.MaxValue) / _swipeSlop, 0, 1);
    }

    /// <summary>
    /// Leaves _swipeAccepted as it is; Direction still reports None because it also checks the
    /// rejected flag.
    /// </summary>
    private void RejectSwipe()
    {
        _swipeRejected = true;
        _progress = 0;
    }

    private GestureUpdateResult CurrentUpdateResult() => new(Direction, _progress, _swipeRejected);

    /// <summary>
    /// The third key is compared as a nullable, so a two-finger sequence matches only frames that
    /// also have no third contact.
    /// </summary>
    private bool FrameMatches(in MultiTouchGestureFrame frame) =>
        frame.FirstContact == _firstContact && frame.SecondContact == _secondContact &&
        frame.ThirdContact == _thirdContact && frame.SequenceGeneration == _sequenceGeneration;

    /// <summary>
    /// Only the first two contacts are checked. Coincident start points (distance 0) fail.
    /// </summary>
    private static bool HasValidStartGeometry(in MultiTouchGestureFrame frame)
    {
        if (!IsFinite(frame.FirstDownPosition) || !IsFinite(frame.SecondDownPosition) ||
            !IsFinite(frame.FirstStartPosition) || !IsFinite(frame.SecondStartPosition)) return false;
        double distance = Distance(frame.FirstStartPosition, frame.SecondStartPosition);
        return double.IsFinite(distance) && distance > 0;
    }

    private static bool IsFinite(Point point) => double.IsFinite(point.X) && double.IsFinite(point.Y);
    private static double Distance(Point first, Point second)
    {
        double dx = second.X - first.X; double dy = second.Y - first.Y;
        return System.Math.Sqrt(dx * dx + dy * dy);
    }
}
