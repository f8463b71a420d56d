/*
 * Holds one snapshot of the projection overlay's state. Most overlay elements pair a Show flag
 * with their data: recording and streaming text, hardware percentages, audio levels, spectrum
 * bands, next-slide pixels, teleprompter, subtitle and radial-menu state.
 */
namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// Parameters after RadialDrawingMenuPage are optional and default to empty text, zero versions, a
/// hovered index of -1 and null nested snapshots. Record equality compares the two arrays by
/// reference.
/// </summary>
internal sealed record ProjectionOverlaySnapshot(
    bool ShowRecording, string RecordingText,
    bool ShowStreaming, string StreamingText,
    bool ShowHardware, int CpuPercent, int GpuPercent, int RamPercent,
    bool ShowClock, string ClockText,
    bool ShowAudio, float AudioLevelL, float AudioLevelR,
    string AudioLabelL, string AudioLabelR,
    bool ShowSpectrum, float[] SpectrumBands, int SpectrumSeq,
    bool ShowNextSlide, byte[] NextSlidePixels, int NextSlideSeq,
    string NextSlideLabel,
    bool ShowActiveTool, string ActiveToolText,
    ProjectionTouchContacts TouchContacts,
    bool ShowRadialDrawingMenu, float RadialDrawingMenuX, float RadialDrawingMenuY,
    int RadialDrawingMenuTool, string RadialDrawingMenuColor, int RadialDrawingMenuPage,
    string TeleprompterText = "", double TeleprompterPosition = 0,
    int TeleprompterVersion = 0,
    int RadialDrawingMenuHoveredIndex = -1, string? RadialDrawingMenuTooltip = null,
    ElementControlsSnapshot? ElementControls = null,
    bool RadialDrawingMenuCanUndo = false,
    RadialMenuSnapshot? RadialMenu = null,
    ProjectionToolAreaIndicator? ToolArea = null,
    string SubtitleText = "", bool SubtitleRightToLeft = false,
    int SubtitleVersion = 0,
    TeleprompterScrollState? TeleprompterScroll = null,
    ProjectionSelectionArea? SelectionArea = null);
