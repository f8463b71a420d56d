/*
 * Declares the project-level enums for speaker position, element change notifications, navigation
 * kind and direction, and presenter mode. Aliases collapse many names onto a few values. For
 * example, ElementOrderChanged, LayerOrderChanged, LayerZChanged and ZOrderChanged all equal
 * Reordered, so a handler that checks for Reordered receives every one of them.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Domain.Resources;
namespace CallaVia.Studio.Domain.Project;

    public enum SceneSpeakerPosition { Left, Center, Right }

    /// <summary>
    /// Duplicate-valued aliases mean that a switch listing both Modified and PropertiesChanged as
    /// cases does not compile. Only one name per value can appear as a case label.
    /// </summary>
    public enum SceneElementChangeType
    {
        Added,
        Removed,
        Cleared,
        Modified,
        Moved,
        Scaled,
        BulkUpdate,
        AnimationEntriesChanged,
        BackgroundChanged,
        DurationChanged,
        ElementNameChanged,
        Geometry,
        Launched,
        LockChanged,
        MaskChanged,
        Rebuilt,
        RemovedBulk,
        Reordered,
        Replaced,
        Reset,
        Restored,
        SlideReplaced,
        VisibilityChanged,
        /// <summary>
        /// Animation equals AnimationEntriesChanged, and ElementsRemoved equals Removed rather than
        /// RemovedBulk.
        /// </summary>
        Animation = AnimationEntriesChanged,
        ElementAdded = Added,
        ElementOrderChanged = Reordered,
        ElementsRemoved = Removed,
        LayerOrderChanged = Reordered,
        LayerZChanged = Reordered,
        Modification = Modified,
        Move = Moved,
        Position = Moved,
        Properties = Modified,
        PropertiesChanged = Modified,
        PropertyChanged = Modified,
        Resize = Scaled,
        SizeChanged = Scaled,
        Updated = Modified,
        ZOrderChanged = Reordered,
    }

    public enum NavigationKind
    {
        /// <summary>Advance silently; do not drive an active recording device timeline.</summary>
        Silent,
        /// <summary>Advance and mark an interactive pause for a future recording device timeline.</summary>
        InteractivePreview,
        /// <summary>
        /// Advance the recorder-owned presentation clock. Mini recording only;
        /// ordinary containment and preview commands remain Silent.
        /// </summary>
        RecordingDriven,
        /// <summary>
        /// The members from here on are implicitly numbered after RecordingDriven, so Sequential is
        /// 3 and Seek is 4. Inserting a member earlier in the list shifts their values.
        /// </summary>
        Sequential,
        Seek,
        FinalStep,
        Edit,
        Previous,
        Restore,
        RevisionReplacement,
        Transition,
        Unknown,
        Unnavigate,
        /// <summary>
        /// Jump and JumpToSlide equal Seek, ManualNext and UserNext equal Sequential, and Preview
        /// and UserPreview equal InteractivePreview.
        /// </summary>
        Jump = Seek,
        JumpToSlide = Seek,
        ManualNext = Sequential,
        Preview = InteractivePreview,
        Recording = RecordingDriven,
        UserNext = Sequential,
        UserPreview = InteractivePreview,
    }

    public enum NavigationDirection
    {
        Previous,
        Next,
    }

    /// <summary>Slide presenter draw-mode. This is authored state and travels with
    /// the presentation through JSON, serialized by name.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<ScenePresenterMode>))]
    public enum ScenePresenterMode
    {
        None = 0,
        Background = 1,
        Window = 2,
        /// <summary>
        /// After the explicit 0–2, numbering continues implicitly, so Speaker is 3 and Project is
        /// 6. The JSON converter writes names, and Off, CssBackground and WindowSquare read back as
        /// None, Background and Window.
        /// </summary>
        Speaker,
        Full,
        Foreground,
        Project,
        CssBackground = Background,
        Off = None,
        WindowSquare = Window,
    }
