namespace CallaVia.Studio.Models;

/// <summary>
/// Represents an action that can be triggered by a key binding.
/// </summary>
public enum KeyBindingAction
{
    /// <summary>
    /// Navigate to the next slide in studio mode.
    /// </summary>
    NextSlide,

    /// <summary>
    /// Navigate to the previous slide in studio mode.
    /// </summary>
    PreviousSlide,

    /// <summary>
    /// Start or stop recording.
    /// </summary>
    StartStopRecording,

    /// <summary>
    /// Toggle studio mode on/off.
    /// </summary>
    ToggleStudioMode,

    /// <summary>
    /// Toggle teleprompter visibility.
    /// </summary>
    ToggleTeleprompter,

    /// <summary>
    /// Exit studio mode.
    /// </summary>
    ExitStudioMode,

    /// <summary>
    /// Toggle teleprompter playback (play/pause).
    /// </summary>
    ToggleTeleprompterPlayback,

    /// <summary>
    /// Select the selection tool.
    /// </summary>
    SelectSelectionTool,

    /// <summary>
    /// Select the interact tool.
    /// </summary>
    SelectInteractTool,

    /// <summary>
    /// Select the eraser tool.
    /// </summary>
    SelectEraserTool,

    /// <summary>
    /// Select the drawing tool.
    /// </summary>
    SelectDrawingTool,

    /// <summary>
    /// Select the line tool.
    /// </summary>
    SelectLineTool,

    /// <summary>
    /// Select the rectangle tool.
    /// </summary>
    SelectRectangleTool,

    /// <summary>
    /// Decrease stroke thickness.
    /// </summary>
    DecreaseThickness,

    /// <summary>
    /// Increase stroke thickness.
    /// </summary>
    IncreaseThickness,

    /// <summary>
    /// Toggle perspective projection window.
    /// </summary>
    ToggleProjection,

    /// <summary>
    /// Open the settings dialog.
    /// </summary>
    OpenSettings,

    /// <summary>
    /// Create a new presentation.
    /// </summary>
    NewPresentation,

    /// <summary>
    /// Open an existing presentation.
    /// </summary>
    OpenPresentation,

    /// <summary>
    /// Close the current presentation.
    /// </summary>
    ClosePresentation,

    /// <summary>
    /// Save the current presentation.
    /// </summary>
    SavePresentation,

    /// <summary>
    /// Save the current presentation under a new path.
    /// </summary>
    SavePresentationAs,

    /// <summary>The keyboard guard's names for the two save actions.</summary>
    Save = SavePresentation,
    SaveAs = SavePresentationAs
}
