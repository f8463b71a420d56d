/*
 * Declares the animation vocabulary: a read-only timeline summary, two internal capability
 * interfaces for retiming and playback capture, the time-source and easing contracts, and enums
 * for triggers, restart, playback, phase, render audience and easing curves. Many enum members are
 * aliases that reuse an earlier member's value. An alias and its target compare equal, and a
 * switch cannot list both as separate cases.
 */
using System;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations;

    /// <summary>
    /// Read-only summary of a timeline. Count and IsEmpty describe its keys, and LastKeyTime gives
    /// the time of its final key as a TimeSpan.
    /// </summary>
    public interface IAnimationTimeline
    {
        int Count { get; }
        long Version { get; }
        bool IsEmpty { get; }
        TimeSpan LastKeyTime { get; }
    }

    /// <summary>File-scoped timing support. It is not a public animation API.</summary>
    internal interface IAnimationTimelineTimingEditor
    {
        IEasing? LastEasing { get; }
        /// <summary>
        /// Retimed takes a source duration, a target duration and an easing, and returns object, so
        /// the caller must know the concrete type in order to use the result.
        /// </summary>
        object Retimed(TimeSpan sourceDuration, TimeSpan targetDuration, IEasing easing);
    }

    /// <summary>
    /// Internal immutable view used to freeze every playback track of a concrete
    /// owner without exposing mutable timeline collections across the assembly.
    /// </summary>
    internal interface IAnimationTimelineSnapshotSource
    {
        /// <summary>
        /// The frozen playback form is also returned as object, so this interface keeps it opaque
        /// and the consumer must cast it.
        /// </summary>
        object CaptureForPlayback();
    }

    public enum MasterTriggerKind
    {
        Show,
        Hide,
        StartLocalTimeline,
        StopLocalTimeline,
    }

    public enum AnimationRestartMode
    {
        WhenNotActive,
        Always,
        Never,
        Queue,
        WhenOffscreen,
        /// <summary>
        /// Restart shares Always's value, so code that tests for either name matches the same mode.
        /// </summary>
        Restart = Always,
    }

    public enum AnimationPlaybackMode
    {
        Lifecycle,
        Sequence,
        PropertySequence,
        /// <summary>
        /// Explicit numbering resumes at 4, so no member holds 3. Hold shares 4 with
        /// PropertyLifecycle, and Effect, Main, Normal, Overlay and Sequential fold onto the first
        /// three values.
        /// </summary>
        PropertyLifecycle = 4,
        Loop = 5,
        Once = 6,
        OneShot = 7,
        PingPong = 8,
        Recording = 9,
        Effect = Sequence,
        Hold = PropertyLifecycle,
        Main = Lifecycle,
        Normal = Lifecycle,
        Overlay = PropertySequence,
        Sequential = Sequence,
    }

    public enum AnimationPhase
    {
        None,
        Entry,
        Hold,
        Exit,
        Emphasis,
        EntryKeyFrame,
        Export,
        SequenceActive,
        SequenceScheduled,
        /// <summary>
        /// Main here equals Hold, whereas AnimationPlaybackMode.Main equals Lifecycle.
        /// </summary>
        Appearance = Entry,
        Disappearance = Exit,
        During = Hold,
        Entrance = Entry,
        Idle = None,
        Main = Hold,
        Stopped = None,
    }

    public enum AnimationTrigger
    {
        WithStart,
        AfterPrevious,
        WithPrevious,
        WithAnimation,
        AfterAnimation,
        OnClickAdvance,
        AfterAllEntries,
        AfterLastEntry,
        WithLastEntry,
        WithPreviousLast,
        /// <summary>
        /// Most aliases collapse onto AfterAnimation, WithAnimation, WithStart or OnClickAdvance.
        /// For example, After, AfterIndex and RefEntryEnd are all AfterAnimation, so the value
        /// alone cannot tell which name was written.
        /// </summary>
        After = AfterAnimation,
        AfterEntry = AfterAnimation,
        AfterIndex = AfterAnimation,
        AfterPreviousAnimation = AfterPrevious,
        AfterReference = AfterAnimation,
        Auto = WithStart,
        Automatic = WithStart,
        Click = OnClickAdvance,
        ClickResponse = OnClickAdvance,
        Initial = WithStart,
        Interaction = OnClickAdvance,
        Manual = OnClickAdvance,
        OnClick = OnClickAdvance,
        RefEntryEnd = AfterAnimation,
        RefEntryStart = WithAnimation,
        Simple = WithStart,
        With = WithAnimation,
        WithClick = OnClickAdvance,
        WithEntry = WithAnimation,
        WithIndex = WithAnimation,
        WithPreviousAnimation = WithPrevious,
    }

    public enum SceneRenderAudience
    {
        ProgramOutput,
        OperatorPreview,
        ProjectionOutput,
        AuxiliaryProgram,
        BroadcasterSceneDisplay,
        ClippedReplay,
        Composite,
        Display,
        Editing,
        Interactive,
        Live,
        Operation,
        ProgramDisplay,
        VideoPreview,
        /// <summary>
        /// Editor, Operator and Preview all share OperatorPreview's value, and Output and Program
        /// share ProgramOutput's.
        /// </summary>
        Editor = OperatorPreview,
        Operator = OperatorPreview,
        Output = ProgramOutput,
        Preview = OperatorPreview,
        Program = ProgramOutput,
        Projection = ProjectionOutput,
    }

    /// <summary>
    /// Single time source: returns the current point in time.
    /// </summary>
    public interface ITimeSource
    {
        TimeSpan CurrentTime { get; }
    }

    /// <summary>Unit progress -> eased progress in [0,1].</summary>
    public interface IEasing
    {
        float Ease(float progress);
    }

    public enum EasingType
    {
        Linear,
        SmoothStep,
        CubicIn,
        CubicOut,
        CubicInOut,
        SineIn,
        SineOut,
        SineInOut,
        QuadraticIn,
        QuadraticOut,
        QuadraticInOut,
        ExponentialIn,
        ExponentialOut,
        ExponentialInOut,
        BackOut,
        BounceOut,
        ElasticOut,
        CssEase, // Fixed cubic-bezier(0.25, 0.1, 0.25, 1)
        CubicBezier,
        Hold,
        /// <summary>
        /// Custom selects the fixed CssEase curve, not the CubicBezier type.
        /// </summary>
        Custom = CssEase,
        EaseIn = CubicIn,
        EaseInOut = SmoothStep,
        EaseInOutQuad = QuadraticInOut,
        EaseInOutSine = SineInOut,
        EaseOut = CubicOut,
        EaseOutBack = BackOut,
        EaseOutBounce = BounceOut,
        EaseOutCubic = CubicOut,
        EaseOutElastic = ElasticOut,
    }

    public enum BezierHandleSide { In, Out }
