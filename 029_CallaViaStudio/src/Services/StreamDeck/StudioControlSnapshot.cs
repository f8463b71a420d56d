/*
 * An immutable record holding a point-in-time view of studio state: slides, undo and redo,
 * recording, streaming, drawing and shape tools, selection actions, teleprompter styling, lights,
 * Wake-on-LAN and Android TV targets, and per-device states. Positional parameters through
 * IsChromakeyEnabled are required, while the later ones have defaults so callers can omit them.
 * Further values are set with object initializers, and a shared Detached instance supplies
 * baseline values with IsAttached false.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Record equality compares every member, but ImmutableArray compares by underlying array, so two
/// snapshots with equal device lists held in different arrays are not equal.
/// </summary>
public sealed record StudioControlSnapshot(
    bool IsAttached,
    int CurrentSlideIndex,
    int SlideCount,
    bool CanUndo,
    bool CanRedo,
    bool IsRecording,
    bool IsRecordingChanging,
    string RecordingDuration,
    bool IsStreaming,
    bool IsStreamingChanging,
    bool CanStream,
    string CurrentTool,
    string DrawingColorHex,
    double DrawingThickness,
    double DrawingOpacity,
    string? DrawingPresetId,
    bool ShapeHasFill,
    bool IsStudioMode,
    bool HasSelection,
    bool CanMoveSelectionUp,
    bool CanMoveSelectionDown,
    bool CanDuplicateSelection,
    bool CanDeleteSelection,
    bool CanPinSelection,
    bool CanGroupSelection,
    bool CanUngroupSelection,
    bool IsTeleprompterOpen,
    bool IsTeleprompterPlaying,
    double TeleprompterSpeed,
    double TeleprompterFontSize,
    string TeleprompterFontFamily,
    string TeleprompterTextColorHex,
    string TeleprompterBackgroundColorHex,
    bool IsTeleprompterMirrored,
    bool IsTeleprompterBold,
    bool IsTeleprompterItalic,
    bool IsTeleprompterUnderlined,
    string TeleprompterTextAlignment,
    double TeleprompterHorizontalPadding,
    double TeleprompterBackgroundOpacity,
    bool IsChromakeyEnabled,
    bool IsLightEnabled = false,
    bool IsLightAvailable = false,
    bool IsMainLightEnabled = false,
    bool IsMainLightAvailable = false,
    bool IsBackgroundLightEnabled = false,
    bool IsBackgroundLightAvailable = false,
    bool IsRimLightEnabled = false,
    bool IsRimLightAvailable = false,
    bool CanCreateSlide = false,
    bool CanDeleteSlide = false,
    string? ToolColorHex = null,
    bool HasTeleprompterViewer = false,
    ImmutableArray<StreamDeckDeviceState> Devices = default,
    bool IsTeleprompterProjectionEnabled = true,
    bool HasWakeOnLanTargets = false,
    bool IsWakeOnLanSending = false,
    bool HasAndroidTvTargets = false,
    bool IsAndroidTvBusy = false)
{
    // Left unset, this is 0.
    public int RecordingCountdownSeconds { get; init; }

    public string? SelectedShapeTool { get; init; }

    // Null here is distinct from false, and this value is separate from ShapeHasFill.
    public bool? RectangleHasFill { get; init; }

    public bool? CircleHasFill { get; init; }

    public string? ShapeOutlineColorHex { get; init; }

    public string? ShapeFillColorHex { get; init; }

    public string? LineColorHex { get; init; }

    // This and IsArrowCurved use set rather than init, so they can change after construction,
    // including on the shared Detached instance, and any change alters equality and hash code.
    public bool IsLineCurved { get; set; }

    public bool? IsArrowCurved { get; set; }

    // Follows HasTeleprompterViewer alone, so it can be true while IsTeleprompterOpen is false.
    public bool CanControlTeleprompter => HasTeleprompterViewer;

    // Created once and shared by every reader; CurrentSlideIndex is -1 with SlideCount 0, omitted
    // trailing parameters take their defaults (IsTeleprompterProjectionEnabled true, Devices a
    // default ImmutableArray whose IsDefault is true), and initializer-only properties stay null
    // or 0.
    public static StudioControlSnapshot Detached { get; } = new(
        IsAttached: false,
        CurrentSlideIndex: -1,
        SlideCount: 0,
        CanUndo: false,
        CanRedo: false,
        IsRecording: false,
        IsRecordingChanging: false,
        RecordingDuration: "00:00:00",
        IsStreaming: false,
        IsStreamingChanging: false,
        CanStream: false,
        CurrentTool: string.Empty,
        DrawingColorHex: "#FFFF0000",
        DrawingThickness: 8.0,
        DrawingOpacity: 0.5,
        DrawingPresetId: null,
        ShapeHasFill: false,
        IsStudioMode: false,
        HasSelection: false,
        CanMoveSelectionUp: false,
        CanMoveSelectionDown: false,
        CanDuplicateSelection: false,
        CanDeleteSelection: false,
        CanPinSelection: false,
        CanGroupSelection: false,
        CanUngroupSelection: false,
        IsTeleprompterOpen: false,
        IsTeleprompterPlaying: false,
        TeleprompterSpeed: 1.0,
        TeleprompterFontSize: 48.0,
        TeleprompterFontFamily: "Arial",
        TeleprompterTextColorHex: "#FFFFFFFF",
        TeleprompterBackgroundColorHex: "#FF000000",
        IsTeleprompterMirrored: false,
        IsTeleprompterBold: false,
        IsTeleprompterItalic: false,
        IsTeleprompterUnderlined: false,
        TeleprompterTextAlignment: "Center",
        TeleprompterHorizontalPadding: 40.0,
        TeleprompterBackgroundOpacity: 1.0,
        IsChromakeyEnabled: false);
}
