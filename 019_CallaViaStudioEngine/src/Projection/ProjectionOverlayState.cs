/*
 * Keeps the latest value of every projection overlay behind one lock and exposes it through a
 * shared static instance. Each setter first normalizes its input, then compares it under the lock
 * with what is stored. Only on a real change does it store the value and raise the version
 * counter; an unchanged call returns early. A reader compares Version with the last value it
 * rendered and calls ReadSnapshot to copy every field at once. RadialMenuLayout supplies the wheel
 * geometry (hit testing, sector outlines and item rectangles) for the radial menu state kept here.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.Engine.Projection;

/// <summary>
/// Thread-safe, latest-value overlay state written by engine/app services
/// (recording timer, live system monitor feeds) and read once per frame by the
/// projection renderer. Single-item and typed sets share one dirty flag:
/// <see cref="Version"/> changes only when <see cref="ReadSnapshot"/> would
/// return a different snapshot.
/// </summary>
public sealed class ProjectionOverlayState
{
    /// <summary>
    /// Process-wide instance. No constructor is declared, so the implicit public one still allows
    /// separate instances with their own state.
    /// </summary>
    public static ProjectionOverlayState Instance { get; } = new();

    /// <summary>
    /// Each setter and ReadSnapshot hold this lock for the whole compare-and-store. A snapshot
    /// therefore never sees half of a multi-field update, such as a contact's X without its Y.
    /// </summary>
    private readonly Lock _lock = new();

    // Only written under _lock; the unlocked Version read is a freshness hint that
    // merely skips the snapshot lock while the overlay items are clean.
    private bool _showRecording;
    private string _recordingText = "";
    private bool _showStreaming;
    private string _streamingText = "";

    private bool _showHardware;
    private int _cpuPercent;
    /// <summary>
    /// Starts at -1 while the other percentages start at 0. SetHardware stores whatever values it
    /// is given without range checks.
    /// </summary>
    private int _gpuPercent = -1;
    private int _ramPercent;

    private bool _showClock;
    private string _clockText = "";

    private bool _showAudio;
    private float _audioLevelL;
    private float _audioLevelR;
    private string _audioLabelL = "L";
    private string _audioLabelR = "R";

    private bool _showSpectrum;
    /// <summary>
    /// Held by reference as supplied. SetSpectrum decides whether to replace it from the sequence
    /// number, not from the array contents.
    /// </summary>
    private float[] _spectrumBands = Array.Empty<float>();
    private int _spectrumSeq;

    private bool _showActiveTool;
    private string _activeToolText = "";

    private bool _showNextSlide;
    private byte[]? _nextSlidePixels;
    // Advances whenever a different preview pixel buffer is supplied.
    private int _nextSlideSeq;
    private string _nextSlideLabel = "";

    private int _touchContactCount;
    /// <summary>
    /// Parallel fixed-size arrays for up to 10 contacts. Only the first _touchContactCount slots
    /// are meaningful; later slots may hold stale values.
    /// </summary>
    private readonly long[] _touchContactIds = new long[10];
    private readonly float[] _touchContactX = new float[10];
    private readonly float[] _touchContactY = new float[10];

    private bool _showRadialDrawingMenu;
    private float _radialDrawingMenuX;
    private float _radialDrawingMenuY;
    // Last normalized position of the gesture radial menu, kept after it closes
    // so that reopening can restore it.
    private (float X, float Y)? _lastGestureMenuPosition;
    private int _radialDrawingMenuTool;
    /// <summary>
    /// Same value SetRadialDrawingMenu substitutes when it receives a null color.
    /// </summary>
    private string _radialDrawingMenuColor = "#FF000000";
    // Radial menu page index, clamped to 0..4.
    private int _radialDrawingMenuPage;
    /// <summary>
    /// -1 means no hovered item. It is reset whenever the drawing menu is reshown or changes page.
    /// </summary>
    private int _radialDrawingMenuHoveredIndex = -1;
    private string? _radialDrawingMenuTooltip;
    private bool _radialDrawingMenuCanUndo;
    private string _teleprompterText = "";
    private double _teleprompterPosition;
    private TeleprompterScrollState? _teleprompterScroll;
    /// <summary>
    /// Raised only by teleprompter changes, so the renderer can tell a teleprompter update apart
    /// from other overlay changes.
    /// </summary>
    private int _teleprompterVersion;
    /// <summary>
    /// Global change counter raised by every setter that stores something.
    /// </summary>
    private int _version;
    private ElementControlsSnapshot? _elementControls;
    private RadialMenuSnapshot? _radialMenu;
    private ProjectionToolAreaIndicator? _toolArea;
    private ProjectionSelectionArea? _selectionArea;
    /// <summary>
    /// Compared by reference, since both sides are typed as object.
    /// </summary>
    private object? _selectionAreaOwner;
    /// <summary>
    /// Read under the lock because a nullable tuple cannot be read atomically.
    /// </summary>
    public (float X, float Y)? LastGestureMenuPosition { get { lock (_lock) return _lastGestureMenuPosition; } }

    private string _subtitleText = "";
    private bool _subtitleRightToLeft;
    /// <summary>
    /// Raised only by subtitle changes, in the same way as the teleprompter counter.
    /// </summary>
    private int _subtitleVersion;

    /// <summary>
    /// Next-slide preview dimensions. SetNextSlide does not check the buffer it receives against
    /// them.
    /// </summary>
    public const int NextSlidePreviewWidth = 320;
    public const int NextSlidePreviewHeight = 180;

    /// <summary>
    /// Latest subtitle line. Passing null or whitespace hides the line.
    /// </summary>
    public void SetSubtitle(string? text, bool rightToLeft = false)
    {
        // Null and whitespace both become "", so repeated blank calls compare equal and leave both
        // counters untouched.
        text = string.IsNullOrWhiteSpace(text) ? "" : text;
        lock (_lock)
        {
            if (_subtitleText == text && _subtitleRightToLeft == rightToLeft) return;
            _subtitleText = text;
            _subtitleRightToLeft = rightToLeft;
            _subtitleVersion++;
            // Raises the global counter together with the subtitle-specific one.
            System.Threading.Interlocked.Increment(ref _version);
        }
    }

    /// <summary>
    /// App-owned selected region of the broadcast canvas. Non-finite or empty
    /// areas count as null. Passing null clears it only for its recorded owner,
    /// so one owner cannot clear a selection set by another.
    /// </summary>
    internal void SetSelectionArea(object owner, ProjectionSelectionArea? area)
    {
        // NaN, infinite, zero-width or zero-height areas become null, so they follow the
        // clear-by-owner path below.
        if (area is { } value
            && (!float.IsFinite(value.X)
                || !float.IsFinite(value.Y)
                || !float.IsFinite(value.Width)
                || !float.IsFinite(value.Height)
                || value.Width <= 0
                || value.Height <= 0))
        {
            area = null;
        }
        lock (_lock)
        {
            // A clear from a non-owner is ignored. Example: owner A sets an area and owner B
            // passes null; A's area stays. A non-null area from any owner always replaces the
            // current one.
            if (area is null && owner != _selectionAreaOwner)
                return;
            // Ownership is updated before the equality check. An owner re-sending an equal area
            // still takes ownership without a version bump.
            _selectionAreaOwner = area is null ? null : owner;
            if (_selectionArea == area)
                return;
            _selectionArea = area;
            _version++;
        }
    }

    /// <summary>
    /// Tool-area indicator; an indicator with invalid geometry is ignored.
    /// </summary>
    internal void SetToolArea(ProjectionToolAreaIndicator indicator)
    {
        // An invalid indicator returns without touching the stored one, so a previous indicator
        // stays visible.
        if (!float.IsFinite(indicator.X) || !float.IsFinite(indicator.Y)
            || !float.IsFinite(indicator.RadiusX) || !float.IsFinite(indicator.RadiusY)
            || indicator.RadiusX <= 0f || indicator.RadiusY <= 0f)
        {
            return;
        }
        lock (_lock)
        {
            if (_toolArea == indicator)
                return;
            _toolArea = indicator;
            _version++;
        }
    }

    /// <summary>
    /// Clears the tool-area indicator only if it belongs to the given pointer.
    /// </summary>
    internal void ClearToolArea(int pointerId)
    {
        lock (_lock)
        {
            // Only the pointer that owns the current indicator can clear it. A stale id from
            // another pointer is ignored.
            if (_toolArea is not { } current || current.PointerId != pointerId)
                return;
            _toolArea = null;
            _version++;
        }
    }

    /// <summary>
    /// Radial tool menu snapshot; null hides it.
    /// </summary>
    public void SetRadialMenu(RadialMenuSnapshot? menu)
    {
        lock (_lock)
        {
            // Compared with the type's == operator; an equal snapshot leaves the version
            // unchanged.
            if (_radialMenu == menu) return;
            _radialMenu = menu;
            _version++;
        }
    }

    public void SetElementControls(ElementControlsSnapshot? panel)
    {
        lock (_lock)
        {
            if (_elementControls == panel) return;
            _elementControls = panel;
            _version++;
        }
    }

    public void ClearElementControls(ElementControlsSnapshot expected)
    {
        lock (_lock)
        {
            // Clears only when the stored panel is the very instance passed in. If another panel
            // has replaced it since, that panel stays.
            if (!ReferenceEquals(_elementControls, expected) || _elementControls == null)
                return;
            _elementControls = null;
            _version++;
        }
    }

    public void SetTeleprompter(string text, double sourcePosition, TeleprompterScrollState? scroll = null)
    {
        text ??= "";
        // NaN and infinity become 0, and negative positions are raised to 0. Example: -3.5 is
        // stored as 0.
        sourcePosition = double.IsFinite(sourcePosition) ? Math.Max(0, sourcePosition) : 0;
        lock (_lock)
        {
            // Text, position and scroll state must all match to skip; any difference raises both
            // the teleprompter and global counters.
            if (_teleprompterText == text && _teleprompterPosition == sourcePosition &&
                _teleprompterScroll == scroll) return;
            _teleprompterText = text;
            _teleprompterPosition = sourcePosition;
            _teleprompterScroll = scroll;
            _teleprompterVersion++;
            _version++;
        }
    }

    public void SetRecording(bool show, string text)
    {
        text ??= "";
        lock (_lock)
        {
            if (_showRecording == show && _recordingText == text) return;
            _showRecording = show;
            _recordingText = text;
            _version++;
        }
    }

    public void SetStreaming(bool show, string text)
    {
        text ??= "";
        lock (_lock)
        {
            if (_showStreaming == show && _streamingText == text) return;
            _showStreaming = show;
            _streamingText = text;
            _version++;
        }
    }

    public void SetHardware(bool show, int cpu, int gpu, int ram)
    {
        lock (_lock)
        {
            // The values are compared exactly, so a feed that repeats the same readings causes no
            // redraw.
            if (_showHardware == show && _cpuPercent == cpu && _gpuPercent == gpu && _ramPercent == ram) return;
            _showHardware = show;
            _cpuPercent = cpu;
            _gpuPercent = gpu;
            _ramPercent = ram;
            _version++;
        }
    }

    /// <summary>Clock overlay text.</summary>
    public void SetClock(bool show, string text)
    {
        text ??= "";
        lock (_lock)
        {
            if (_showClock == show && _clockText == text) return;
            _showClock = show;
            _clockText = text;
            _version++;
        }
    }

    /// <summary>Stereo meter levels for the audio overlay.</summary>
    public void SetAudio(bool show, float levelL, float levelR)
    {
        lock (_lock)
        {
            // Levels are compared with float equality. A NaN level never equals itself, so each
            // call carrying one counts as a change.
            if (_showAudio == show && _audioLevelL == levelL && _audioLevelR == levelR) return;
            _showAudio = show;
            _audioLevelL = levelL;
            _audioLevelR = levelR;
            _version++;
        }
    }

    /// <summary>Channel labels shown next to the audio meters.</summary>
    public void SetAudioLabels(string labelL, string labelR)
    {
        labelL ??= "";
        labelR ??= "";
        lock (_lock)
        {
            if (_audioLabelL == labelL && _audioLabelR == labelR) return;
            _audioLabelL = labelL;
            _audioLabelR = labelR;
            _version++;
        }
    }

    /// <summary>
    /// Replaces the spectrum bands when seq changes (the producer bumps seq only on a real input
    /// publish, so quiet/unchanged frames leave the retained array — and the renderer — idle).
    /// </summary>
    public void SetSpectrum(bool show, float[] bands, int seq)
    {
        // A null array becomes empty, so the snapshot never carries a null band array.
        bands ??= Array.Empty<float>();
        lock (_lock)
        {
            // The array contents are not compared. Example: a new array sent with the same show
            // flag and seq is dropped, and the old array stays.
            if (_showSpectrum == show && _spectrumSeq == seq) return;
            _showSpectrum = show;
            _spectrumBands = bands;
            _spectrumSeq = seq;
            _version++;
        }
    }

    /// <summary>Next-slide preview; the sequence advances whenever a different pixel buffer is supplied.</summary>
    public void SetNextSlide(bool show, byte[]? pixels, string label)
    {
        label ??= "";
        lock (_lock)
        {
            // The pixel buffer is compared by reference. Refilling the same buffer in place with
            // unchanged show and label is not seen as a change.
            if (_showNextSlide == show && ReferenceEquals(_nextSlidePixels, pixels) &&
                _nextSlideLabel == label) return;
            // The sequence advances only when a different buffer is supplied, not on show or label
            // changes.
            if (!ReferenceEquals(_nextSlidePixels, pixels)) _nextSlideSeq++;
            _showNextSlide = show;
            _nextSlidePixels = pixels;
            _nextSlideLabel = label;
            _version++;
        }
    }

    /// <summary>Active editor tool card text.</summary>
    public void SetActiveTool(bool show, string text)
    {
        text ??= "";
        lock (_lock)
        {
            if (_showActiveTool == show && _activeToolText == text) return;
            _showActiveTool = show;
            _activeToolText = text;
            _version++;
        }
    }

    public void SetTouchContact(long pointerId, bool show, float normalizedX, float normalizedY)
    {
        // Hiding, or a NaN or infinite coordinate, is treated as lifting the contact, with its
        // position zeroed.
        if (!show || !float.IsFinite(normalizedX) || !float.IsFinite(normalizedY))
        {
            show = false;
            normalizedX = 0;
            normalizedY = 0;
        }
        else
        {
            // Finite positions are clamped into the unit square. Example: (1.2, -0.1) is stored as
            // (1, 0).
            normalizedX = Math.Clamp(normalizedX, 0f, 1f);
            normalizedY = Math.Clamp(normalizedY, 0f, 1f);
        }

        lock (_lock)
        {
            int index = FindTouchContact(pointerId);
            if (!show)
            {
                // Lifting a pointer also drops the tool-area indicator it owns, even when no
                // contact for it is recorded.
                if (_toolArea?.PointerId == pointerId)
                {
                    _toolArea = null;
                    _version++;
                }
                if (index < 0) return;
                // Swap-remove: the last contact moves into the freed slot, so order is not kept.
                // Example: [A, B, C] minus A gives [C, B] with a count of 2.
                int last = --_touchContactCount;
                _touchContactIds[index] = _touchContactIds[last];
                _touchContactX[index] = _touchContactX[last];
                _touchContactY[index] = _touchContactY[last];
                _version++;
                return;
            }

            // A new pointer takes the next free slot. A known pointer at the same position returns
            // without a version bump.
            if (index < 0)
            {
                // An eleventh simultaneous contact is dropped without notice.
                if (_touchContactCount >= 10) return;
                index = _touchContactCount++;
                _touchContactIds[index] = pointerId;
            }
            else if (_touchContactX[index] == normalizedX && _touchContactY[index] == normalizedY)
            {
                return;
            }

            // Stores the position for a newly added contact or a moved one.
            _touchContactX[index] = normalizedX;
            _touchContactY[index] = normalizedY;
            _version++;
        }
    }

    public void ClearTouchContacts()
    {
        lock (_lock)
        {
            if (_touchContactCount == 0 &&
                _toolArea is null)
            {
                return;
            }
            // Only the count is reset; the array slots keep old values that FindTouchContact no
            // longer scans.
            _touchContactCount = 0;
            _toolArea = null;
            _version++;
        }
    }

    public void SetRadialDrawingMenu(bool show, float normalizedX, float normalizedY, int tool, string color, int page = 0)
    {
        color ??= "#FF000000";
        // Out-of-range pages are clamped. Example: 7 becomes 4 and -1 becomes 0.
        page = Math.Clamp(page, 0, 4);

        // Hiding or non-finite input zeroes the stored position. The remembered gesture position
        // is not touched on this path.
        if (!show || !float.IsFinite(normalizedX) || !float.IsFinite(normalizedY))
        {
            show = false;
            normalizedX = 0;
            normalizedY = 0;
        }
        else
        {
            normalizedX = Math.Clamp(normalizedX, 0f, 1f);
            normalizedY = Math.Clamp(normalizedY, 0f, 1f);
        }

        lock (_lock)
        {
            // An identical call returns here, so hover and tooltip survive a repeated show.
            if (_showRadialDrawingMenu == show &&
                _radialDrawingMenuX == normalizedX &&
                _radialDrawingMenuY == normalizedY &&
                _radialDrawingMenuTool == tool &&
                _radialDrawingMenuColor == color &&
                _radialDrawingMenuPage == page)
            {
                return;
            }
            _showRadialDrawingMenu = show;
            if (!show)
            {
                // Hiding the drawing menu also removes the top-level radial menu snapshot.
                _radialMenu = null;
            }
            _radialDrawingMenuX = normalizedX;
            _radialDrawingMenuY = normalizedY;
            // Remember where the menu was shown (except on page 4) so that
            // reopening can restore the position.
            if (show && page != 4)
            {
                _lastGestureMenuPosition = (normalizedX, normalizedY);
            }
            _radialDrawingMenuTool = tool;
            _radialDrawingMenuColor = color;
            _radialDrawingMenuPage = page;
            // Any stored change clears hover and tooltip, because item indices may refer to a
            // different page.
            _radialDrawingMenuHoveredIndex = -1;
            _radialDrawingMenuTooltip = null;
            _version++;
        }
    }

    public void SetRadialDrawingMenuPage(int page)
    {
        page = Math.Clamp(page, 0, 4);
        lock (_lock)
        {
            // Page changes are ignored while the drawing menu is hidden.
            if (!_showRadialDrawingMenu || _radialDrawingMenuPage == page) return;
            _radialDrawingMenuPage = page;
            _radialDrawingMenuHoveredIndex = -1;
            _radialDrawingMenuTooltip = null;
            _version++;
        }
    }

    /// <summary>Whether the radial menu's undo item is enabled.</summary>
    public void SetRadialDrawingMenuCanUndo(bool canUndo)
    {
        lock (_lock)
        {
            if (_radialDrawingMenuCanUndo == canUndo) return;
            _radialDrawingMenuCanUndo = canUndo;
            _version++;
        }
    }

    /// <summary>Hovered radial menu item and its tooltip; a negative <c>index</c> clears both.</summary>
    public void SetRadialDrawingMenuHover(int index, string? tooltip)
    {
        // Any negative index is normalized to -1 and its tooltip dropped, so later clears compare
        // equal and stay idle.
        if (index < 0) { index = -1; tooltip = null; }
        lock (_lock)
        {
            // Hover updates are ignored while the drawing menu is hidden.
            if (!_showRadialDrawingMenu || (_radialDrawingMenuHoveredIndex == index && _radialDrawingMenuTooltip == tooltip)) return;
            _radialDrawingMenuHoveredIndex = index;
            _radialDrawingMenuTooltip = tooltip;
            _version++;
        }
    }

    private int FindTouchContact(long pointerId)
    {
        // Linear scan over at most 10 live slots. Callers must hold the lock.
        for (int i = 0; i < _touchContactCount; i++)
            if (_touchContactIds[i] == pointerId)
                return i;
        return -1;
    }

    /// <summary>
    /// Read without the lock; it can miss an increment in progress, and the next read will see it.
    /// </summary>
    internal int Version => Volatile.Read(ref _version);

    internal ProjectionOverlaySnapshot ReadSnapshot()
    {
        lock (_lock)
        {
            // Built under the lock, so every field comes from one consistent state. The stored
            // arrays and reference-typed values are passed to the snapshot constructors as they
            // are held here.
            return new ProjectionOverlaySnapshot(
                _showRecording, _recordingText,
                _showStreaming, _streamingText,
                _showHardware, _cpuPercent, _gpuPercent, _ramPercent,
                _showClock, _clockText,
                _showAudio, _audioLevelL, _audioLevelR, _audioLabelL, _audioLabelR,
                _showSpectrum, _spectrumBands, _spectrumSeq,
                _showNextSlide, _nextSlidePixels, _nextSlideSeq, _nextSlideLabel,
                _showActiveTool, _activeToolText,
                new ProjectionTouchContacts(_touchContactCount, _touchContactX, _touchContactY),
                _showRadialDrawingMenu, _radialDrawingMenuX, _radialDrawingMenuY,
                _radialDrawingMenuTool, _radialDrawingMenuColor, _radialDrawingMenuPage,
                _teleprompterText, _teleprompterPosition, _teleprompterVersion,
                _radialDrawingMenuHoveredIndex, _radialDrawingMenuTooltip,
                _elementControls, _radialDrawingMenuCanUndo, _radialMenu, _toolArea,
                _subtitleText, _subtitleRightToLeft, _subtitleVersion,
                _teleprompterScroll, _selectionArea);
        }
    }
}

/// <summary>Geometry of the top-level radial menu, shared by the shell and the renderer.</summary>
public static class RadialMenuLayout
{
    /// <summary>
    /// Equals 2 × OuterRadius (420) plus Margin (12).
    /// </summary>
    public const double Diameter = 432;
    public const double OuterRadius = 210;
    public const double InnerRadius = 70;
    public const double RingRadius = 155;
    public const double HomeRingRadius = RingRadius;
    public const double TileSize = 78;
    /// <summary>
    /// 140: the full inner circle, so item 0 fills the hub.
    /// </summary>
    public const double CenterTileSize = InnerRadius * 2;
    public const double Margin = 12;
    public const byte BackgroundAlpha = 0xBF;
    public const int TooltipDelayMilliseconds = 1_000;
    /// <summary>
    /// The hub plus 10 ring sectors of 36° each.
    /// </summary>
    public const int HomeItemCount = 11;
    public const int UndoItemIndex = 8;
    public const int RedoItemIndex = 4;
    public const int EraserItemIndex = 9;

    /// <summary>Which item of an <c>itemCount</c> wheel a point relative to the wheel center hits: 0 for the inner circle, the 1-based sector index (equal-width sectors clockwise from 12 o'clock) for the outer ring, -1 for a miss.</summary>
    public static int HitTest(double x, double y, int itemCount)
    {
        // Non-finite coordinates or an item count below 1 always miss.
        if (!double.IsFinite(x) || !double.IsFinite(y) || itemCount < 1)
        {
            return -1;
        }
        double distance = Math.Sqrt(x * x + y * y);
        if (distance <= InnerRadius)
        {
            return 0;
        }
        // With itemCount 1 only the hub can be hit. Points beyond OuterRadius miss.
        if (itemCount < 2 || distance < InnerRadius || distance > OuterRadius)
        {
            return -1;
        }
        // The ring holds itemCount - 1 equal sectors.
        double sector = 360.0 / (itemCount - 1);
        // Angle in degrees measured clockwise from 12 o'clock in y-down coordinates, shifted by
        // half a sector so that sector 1 is centered on the top. Example, itemCount 11: (0, -100)
        // gives 0 + 18 = 18; (100, 0) gives 90 + 18 = 108.
        double fromTop = (Math.Atan2(y, x) * 180.0 / Math.PI + 90.0 + 360.0) % 360.0 + sector / 2.0;
        // Example continued: 18 / 36 floors to 0, giving item 1; 108 / 36 gives 3, giving item 4.
        // The modulo wraps angles past the last sector back to item 1.
        return (int)Math.Floor(fromTop / sector) % (itemCount - 1) + 1;
    }

    /// <summary>SVG path data of one ring sector around the origin, formatted with the invariant culture.</summary>
    public static string GetSectorPathData(int index, int itemCount)
    {
        // Max guards against dividing by zero when itemCount is 1 or less; the single sector then
        // spans 360°.
        double sectorDegrees = 360.0 / Math.Max(1, itemCount - 1);
        // Start angle in radians, centered on the item's direction as in HitTest. Example,
        // itemCount 11, index 1: start -108°, end -72°.
        double start = (-90 + (index - 1) * sectorDegrees - sectorDegrees / 2) * Math.PI / 180;
        double end = start + sectorDegrees * Math.PI / 180;
        // The SVG large-arc flag is set only for sectors wider than 180°, which with these counts
        // means itemCount 2 (one 360° sector).
        int largeArc = sectorDegrees > 180 ? 1 : 0;
        // Outer arc clockwise (sweep 1), a line inward, the inner arc back counter-clockwise
        // (sweep 0), then close. Coordinates use four decimals with a culture-independent decimal
        // point.
        return FormattableString.Invariant(
            $"M {OuterRadius * Math.Cos(start):F4},{OuterRadius * Math.Sin(start):F4} A {OuterRadius},{OuterRadius} 0 {largeArc} 1 {OuterRadius * Math.Cos(end):F4},{OuterRadius * Math.Sin(end):F4} L {InnerRadius * Math.Cos(end):F4},{InnerRadius * Math.Sin(end):F4} A {InnerRadius},{InnerRadius} 0 {largeArc} 0 {InnerRadius * Math.Cos(start):F4},{InnerRadius * Math.Sin(start):F4} Z");
    }

    /// <summary>One top-level item's rectangle: item 0 centered on the wheel, sector items on the ring.</summary>
    public static RadialMenuItemBounds GetItemBounds(double centerX, double centerY, int index, int itemCount, double scale = 1.0)
    {
        bool home = index == 0;
        // The hub tile is 140 and ring tiles are 78, both multiplied by scale.
        double tile = (home ? CenterTileSize : TileSize) * scale;
        if (!home)
        {
            // Same angles as the sector centers. Example, itemCount 11, index 4: -90° + 3 × 36° =
            // 18°.
            double angle = -Math.PI / 2 + (2 * Math.PI * (index - 1)) / Math.Max(1, itemCount - 1);
            // Both radii are 155 at present, so either branch places the tile at the same
            // distance.
            double ringRadius = itemCount == HomeItemCount ? HomeRingRadius : RingRadius;
            centerX += Math.Cos(angle) * ringRadius * scale;
            centerY += Math.Sin(angle) * ringRadius * scale;
        }

        // Converts the tile center to a top-left corner. Example: a 78 tile centered at (147.4,
        // 47.9) starts at (108.4, 8.9).
        return new RadialMenuItemBounds(centerX - tile / 2, centerY - tile / 2, tile, tile);
    }
}

/// <summary>
/// A record struct, so two bounds compare equal when all four values match.
/// </summary>
public readonly record struct RadialMenuItemBounds(double X, double Y, double Width, double Height);
