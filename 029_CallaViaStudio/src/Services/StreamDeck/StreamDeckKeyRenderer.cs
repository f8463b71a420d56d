/*
 * Maps a key binding plus a studio state snapshot to a key visual, then paints that visual into a
 * raw BGR24 pixel buffer for one square key. CreateVisual wraps ResolveVisual, which chooses the
 * icon and the enabled and active flags for each action id and derives the accent color;
 * CreateVisual then adds live detail text such as the recording time or the slide position.
 * RenderVisual layers background, tint, palette swatch or Material icon, text, border and press
 * overlay onto a Skia bitmap, then strips the alpha byte. The two fonts are the only instance
 * state, and Dispose releases them.
 */
using System.Globalization;
using Material.Icons;
using SkiaSharp;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Turns a key binding and the studio state into the key's visual (label, icon, enabled, active,
/// colors), and a visual into the BGR24 pixels a Stream Deck key shows. The radial drawing menu uses
/// the same visuals, so both surfaces agree on what a key means.
/// </summary>
public sealed class StreamDeckKeyRenderer : IDisposable
{
    /// <summary>
    /// Packed ARGB values handed to SKColor; the top byte is the alpha, so each of these is fully
    /// opaque. Accent is the resting icon color, and ActiveAccent and RecordingAccent replace it
    /// for active and recording keys.
    /// </summary>
    private const uint Background = 0xFF1F1E1B;
    private const uint Foreground = 0xFFFFFFFF;
    private const uint Accent = 0xFFC9C7BE;
    private const uint ActiveAccent = 0xFFFF9E57;
    private const uint RecordingAccent = 0xFFFF4F4F;
    /// <summary>
    /// Owned by the instance and reused across RenderVisual calls; each call resets Size from the
    /// key scale before drawing, so the constructor size matters only until the first render.
    /// </summary>
    private readonly SKFont _labelFont = new(SKTypeface.Default, 11);
    /// <summary>
    /// Used only for monospaced detail text such as the recording timer; it falls back to the
    /// default typeface if the family lookup yields null.
    /// </summary>
    private readonly SKFont _detailFont = new(SKTypeface.FromFamilyName("monospace") ?? SKTypeface.Default, 10);

    /// <summary>
    /// The five actions whose argument is a color string; ResolveVisual gives such keys the
    /// argument's own color as their accent instead of a fixed one.
    /// </summary>
    public static bool IsPaletteColorAction(string? actionId) => actionId is StreamDeckActionIds.SetDrawingColor
        or StreamDeckActionIds.SetShapeOutlineColor or StreamDeckActionIds.SetShapeFillColor
        or StreamDeckActionIds.SetTeleprompterTextColor or StreamDeckActionIds.SetTeleprompterBackgroundColor;

    /// <summary>
    /// The visual of a key; displayedTool is the tool a pair key (NavigationPair, EraserPair) shows now.
    /// </summary>
    public StreamDeckKeyVisual CreateVisual(StreamDeckKeyBinding binding, StudioControlSnapshot snapshot, CultureInfo culture, string? displayedTool)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // A non-null displayedTool replaces only the argument, in a fresh binding, so a pair key
        // such as EraserPair resolves its icon and selected state against the tool it shows now
        // while keeping its label and target page; the caller's binding is left as it was.
        var visual = ResolveVisual(displayedTool is null ? binding : new StreamDeckKeyBinding
        {
            Label = binding.Label, ActionId = binding.ActionId, Argument = displayedTool, TargetPageId = binding.TargetPageId
        }, snapshot);
        // Detail text is layered onto the resolved visual: a recording toggle shows the elapsed
        // time in the monospaced font while recording, and Next shows the one-based position, e.g.
        // CurrentSlideIndex 2 with SlideCount 5 gives "3/5"; with no slides the detail stays
        // empty.
        return binding.ActionId == StreamDeckActionIds.ToggleRecording && snapshot.IsRecording
            ? visual with { Detail = snapshot.RecordingDuration, IsDetailMonospaced = true }
            : binding.ActionId == StreamDeckActionIds.NextSlide && snapshot.SlideCount > 0
                ? visual with { Detail = string.Create(culture, $"{snapshot.CurrentSlideIndex + 1}/{snapshot.SlideCount}") }
                : visual;
    }

    /// <summary>
    /// Pure mapping from action id to icon, enabled and active flags, shared with the radial menu;
    /// the Detail it returns is always empty and a null Label becomes empty.
    /// </summary>
    public static StreamDeckKeyVisual ResolveVisual(StreamDeckKeyBinding binding, StudioControlSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(state);
        string? argument = binding.Argument;
        // Most actions are enabled only while attached. Previous is disabled on the first slide
        // and Next on the last; with SlideCount 0 the bound is -1, so Next is disabled too. An
        // unknown action id gets a help icon and is disabled, and None gets no icon.
        // MoveSelectionLayer treats argument "1" as forward and anything else as backward, and
        // ScrollTeleprompter picks the up chevron for an argument starting with '-'.
        bool attached = state.IsAttached;
        (string icon, bool enabled, bool active) = binding.ActionId switch
        {
            StreamDeckActionIds.None => ("", false, false),
            StreamDeckActionIds.OpenPage => ("mdi:folder-open", true, false),
            StreamDeckActionIds.NavigateBack => ("PBackUp", true, false),
            StreamDeckActionIds.PreviousSlide => ("mdi:chevron-left", attached && state.CurrentSlideIndex > 0, false),
            StreamDeckActionIds.NextSlide => ("mdi:chevron-right", attached && state.CurrentSlideIndex < state.SlideCount - 1, false),
            StreamDeckActionIds.CreateSlide => ("mdi:plus", attached && state.CanCreateSlide, false),
            StreamDeckActionIds.DeleteSlide => ("mdi:delete", attached && state.CanDeleteSlide, false),
            StreamDeckActionIds.Undo => ("mdi:undo", attached && state.CanUndo, false),
            StreamDeckActionIds.Redo => ("mdi:redo", attached && state.CanRedo, false),
            StreamDeckActionIds.ToggleRecording => ("record", attached && !state.IsRecordingChanging, state.IsRecording),
            StreamDeckActionIds.ToggleStreaming => ("mdi:broadcast", attached && state.CanStream && !state.IsStreamingChanging, state.IsStreaming),
            StreamDeckActionIds.ToggleChromakey => ("mdi:blur", attached, state.IsChromakeyEnabled),
            StreamDeckActionIds.ToggleTeleprompterProjection => ("mdi:script-text-outline", attached, state.IsTeleprompterProjectionEnabled && state.IsTeleprompterOpen),
            StreamDeckActionIds.ToggleLight => ("mdi:lightbulb-on-outline", LightAvailable(state, argument), LightEnabled(state, argument)),
            StreamDeckActionIds.ToggleStudio or StreamDeckActionIds.ExitStudio => ("mdi:presentation-play", attached, state.IsStudioMode),
            StreamDeckActionIds.SelectTool => (ToolIcon(argument), attached, attached && ToolSelected(state.CurrentTool, argument)),
            StreamDeckActionIds.ClearAnnotations => ("mdi:eraser-variant", attached, false),
            StreamDeckActionIds.ApplyDrawingPreset => ("mdi:brush", attached, attached && state.DrawingPresetId == argument),
            StreamDeckActionIds.SetDrawingColor => ("mdi:palette", attached, SameColor(state.ToolColorHex ?? state.DrawingColorHex, argument)),
            StreamDeckActionIds.SetShapeOutlineColor => ("mdi:palette", attached, SameColor(state.ShapeOutlineColorHex, argument)),
            StreamDeckActionIds.SetShapeFillColor => ("mdi:palette", attached, SameColor(state.ShapeFillColorHex, argument)),
            StreamDeckActionIds.SetTeleprompterTextColor => ("mdi:palette", state.CanControlTeleprompter, SameColor(state.TeleprompterTextColorHex, argument)),
            StreamDeckActionIds.SetTeleprompterBackgroundColor => ("mdi:palette", state.CanControlTeleprompter, SameColor(state.TeleprompterBackgroundColorHex, argument)),
            StreamDeckActionIds.ChangeColorTransparency => ("mdi:circle-opacity", attached, false),
            StreamDeckActionIds.WakeOnLan => ("mdi:lan", state.HasWakeOnLanTargets && !state.IsWakeOnLanSending, state.IsWakeOnLanSending),
            StreamDeckActionIds.AndroidTvPowerOn => ("mdi:television", state.HasAndroidTvTargets && !state.IsAndroidTvBusy, false),
            StreamDeckActionIds.AndroidTvPowerOff => ("mdi:television-off", state.HasAndroidTvTargets && !state.IsAndroidTvBusy, false),
            StreamDeckActionIds.ChangeDrawingThickness or StreamDeckActionIds.SetDrawingThickness => ("mdi:format-line-weight", attached, false),
            StreamDeckActionIds.ToggleShapeFill => ("mdi:format-color-fill", attached, state.ShapeHasFill),
            StreamDeckActionIds.MoveSelectionLayer => (argument == "1" ? "mdi:arrange-bring-forward" : "mdi:arrange-send-backward",
                argument == "1" ? state.CanMoveSelectionUp : state.CanMoveSelectionDown, false),
            StreamDeckActionIds.BringSelectionToFront => ("mdi:arrange-bring-to-front", state.CanMoveSelectionUp, false),
            StreamDeckActionIds.SendSelectionToBack => ("mdi:arrange-send-to-back", state.CanMoveSelectionDown, false),
            StreamDeckActionIds.DuplicateSelection => ("mdi:content-duplicate", state.CanDuplicateSelection, false),
            StreamDeckActionIds.RotateSelection => ("mdi:rotate-right", state.HasSelection, false),
            StreamDeckActionIds.DeleteSelection => ("mdi:delete", state.CanDeleteSelection, false),
            StreamDeckActionIds.PinSelection => ("mdi:pin", state.CanPinSelection, false),
            StreamDeckActionIds.GroupSelection => ("mdi:group", state.CanGroupSelection, false),
            StreamDeckActionIds.UngroupSelection => ("mdi:ungroup", state.CanUngroupSelection, false),
            StreamDeckActionIds.ToggleTeleprompterPlayback => (state.IsTeleprompterPlaying ? "mdi:pause" : "mdi:play", state.CanControlTeleprompter, state.IsTeleprompterPlaying),
            StreamDeckActionIds.ResetTeleprompter => ("mdi:restore", state.CanControlTeleprompter, false),
            StreamDeckActionIds.ChangeTeleprompterSpeed => ("mdi:speedometer", state.CanControlTeleprompter, false),
            StreamDeckActionIds.ScrollTeleprompter => (argument?.StartsWith('-') == true ? "mdi:chevron-up" : "mdi:chevron-down", state.CanControlTeleprompter, false),
            StreamDeckActionIds.ChangeTeleprompterFontSize => ("mdi:format-size", state.CanControlTeleprompter, false),
            StreamDeckActionIds.ToggleTeleprompterMirror => ("mdi:flip-horizontal", state.CanControlTeleprompter, state.IsTeleprompterMirrored),
            StreamDeckActionIds.ToggleTeleprompterBold => ("mdi:format-bold", state.CanControlTeleprompter, state.IsTeleprompterBold),
            StreamDeckActionIds.ToggleTeleprompterItalic => ("mdi:format-italic", state.CanControlTeleprompter, state.IsTeleprompterItalic),
            StreamDeckActionIds.ToggleTeleprompterUnderline => ("mdi:format-underline", state.CanControlTeleprompter, state.IsTeleprompterUnderlined),
            StreamDeckActionIds.SetTeleprompterAlignment => ("mdi:format-align-" + (argument ?? "center").ToLowerInvariant(), state.CanControlTeleprompter,
                string.Equals(state.TeleprompterTextAlignment, argument, StringComparison.Ordinal)),
            StreamDeckActionIds.ChangeTeleprompterPadding => ("mdi:arrow-expand-horizontal", state.CanControlTeleprompter, false),
            StreamDeckActionIds.ChangeTeleprompterBackgroundOpacity => ("mdi:circle-opacity", state.CanControlTeleprompter, false),
            _ => ("mdi:help-circle-outline", false, false)
        };
        // Accent precedence: a palette key with a parseable color argument shows that color, e.g.
        // "#3366CC" becomes 0xFF3366CC; otherwise a recording toggle uses RecordingAccent while
        // recording, then ActiveAccent applies when active, else Accent. This uses the raw active
        // flag, before enabled masks it below.
        uint accent = IsPaletteColorAction(binding.ActionId) && TryParseColor(argument, out uint color) ? color
            : binding.ActionId == StreamDeckActionIds.ToggleRecording && state.IsRecording ? RecordingAccent
            : active ? ActiveAccent : Accent;
        // Active is reported only together with enabled, so a disabled key never draws the active
        // tint or border even when its state is on.
        return new StreamDeckKeyVisual(binding.Label ?? string.Empty, string.Empty, icon, enabled, active && enabled, Background, accent, Foreground, false);
    }

    /// <summary>
    /// Icons are "mdi:kebab-name" Material icons; the custom names map onto the nearest Material glyph.
    /// </summary>
    public static MaterialIconKind ResolveMaterialIcon(string? icon)
    {
        // Custom icon names map to Material names and a "mdi:" prefix is stripped; null becomes an
        // empty name and ends in the fallback below.
        string name = icon switch
        {
            "record" => "record-circle-outline",
            "PBackUp" or "PBackDown" => "arrow-left",
            "PUp" => "chevron-up",
            "PDown" => "chevron-down",
            "Custom-Lan" => "lan",
            "Custom-CallaVia" => "presentation-play",
            "Custom-Bitrate" => "speedometer",
            null => "",
            _ => icon.StartsWith("mdi:", StringComparison.Ordinal) ? icon[4..] : icon
        };
        // Converts kebab-case to PascalCase to match MaterialIconKind member names, e.g.
        // "format-line-weight" becomes "FormatLineWeight"; RemoveEmptyEntries keeps part[0] valid
        // when hyphens are doubled or sit at either end.
        string pascal = string.Concat(name.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
        // The parse is case-sensitive; an empty or unknown name falls back to
        // MaterialIconKind.Shape instead of failing.
        return Enum.TryParse(pascal, ignoreCase: false, out MaterialIconKind kind) ? kind : MaterialIconKind.Shape;
    }

    /// <summary>
    /// The tinted background of a selected key: the accent at low opacity, a little stronger on the
    /// scene-level pages.
    /// </summary>
    public static uint ResolveActiveBackground(StreamDeckKeyVisual visual, bool isScene) =>
        (visual.AccentColor & 0x00FFFFFFu) | (isScene ? 0x59000000u : 0x33000000u);

    /// <summary>
    /// BGR24 pixels, row by row from the top, keySize by keySize.
    /// </summary>
    public byte[] RenderVisual(StreamDeckKeyVisual visual, int keySize, bool pressed, bool pressLatched, bool colorTint, bool paletteColor, string? feedback)
    {
        ArgumentNullException.ThrowIfNull(visual);
        // Keys smaller than 16 pixels are rejected with ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThan(keySize, 16);
        // An opaque BGRA bitmap means the first three bytes of each pixel are already blue, green
        // and red for the conversion at the end.
        using var bitmap = new SKBitmap(new SKImageInfo(keySize, keySize, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        {
            // Layout is specified for a 72-pixel key and scaled, e.g. keySize 96 gives scale
            // 1.333, so the 8-unit icon top offset becomes about 10.7 pixels.
            float scale = keySize / 72f;
            canvas.Clear(new SKColor(visual.BackgroundColor));
            using var paint = new SKPaint { IsAntialias = true };
            // The tint keeps the accent's RGB and replaces its alpha with 0x59 when colorTint is
            // set and 0x33 otherwise, laying a translucent wash of the accent over the cleared
            // background.
            if (visual.IsActive || colorTint)
            {
                paint.Color = new SKColor(ResolveActiveBackground(visual, colorTint));
                canvas.DrawRect(0, 0, keySize, keySize, paint);
            }
            // A palette key draws a filled swatch of its accent color instead of an icon, centered
            // horizontally and slightly above the middle.
            if (paletteColor)
            {
                paint.Color = new SKColor(visual.AccentColor);
                canvas.DrawCircle(keySize / 2f, keySize * 0.4f, keySize * 0.22f, paint);
            }
            else if (visual.Icon.Length > 0)
            {
                // Material path data is drawn on its 24-unit grid; if parsing yields no path, the
                // icon is skipped and the key still gets its text.
                using var path = SKPath.ParseSvgPathData(MaterialIconDataProvider.GetData(ResolveMaterialIcon(visual.Icon)));
                if (path is not null)
                {
                    // Disabled keys draw the icon in a fixed color instead of the accent.
                    paint.Color = new SKColor(visual.IsEnabled ? visual.AccentColor : 0xFF5A5954);
                    canvas.Save();
                    // Translate and scale map the 24-unit glyph onto a 28*scale box whose left
                    // edge is 14*scale left of center, so the icon is centered horizontally with
                    // its top 8*scale below the key's top; Save and Restore keep this transform
                    // from reaching the text.
                    canvas.Translate(keySize / 2f - 14 * scale, 8 * scale);
                    canvas.Scale(28 * scale / 24f);
                    canvas.DrawPath(path, paint);
                    canvas.Restore();
                }
            }
            // Feedback text, when given, wins over Detail, which in turn wins over Label.
            string text = feedback ?? (visual.Detail.Length > 0 ? visual.Detail : visual.Label);
            if (text.Length > 0)
            {
                // The monospaced font is used only for a monospaced detail and never for feedback;
                // the size is set here because the font objects are shared between calls.
                var font = feedback is null && visual.IsDetailMonospaced ? _detailFont : _labelFont;
                font.Size = 11 * scale;
                paint.Color = new SKColor(visual.IsEnabled ? visual.ForegroundColor : 0xFF8A8983);
                // Text is drawn on one line, centered horizontally on a baseline 8*scale above the
                // bottom edge, without wrapping.
                canvas.DrawText(text, keySize / 2f, keySize - 8 * scale, SKTextAlign.Center, font, paint);
            }
            if (visual.IsActive)
            {
                // The border rectangle is inset by one scale unit, so the 2*scale stroke, which
                // straddles the path, stays inside the bitmap.
                using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2 * scale, Color = new SKColor(visual.AccentColor) };
                canvas.DrawRect(1 * scale, 1 * scale, keySize - 2 * scale, keySize - 2 * scale, border);
            }
            // The press overlay is drawn last so it darkens icon, text and border alike; pressed
            // and latched keys look the same.
            if (pressed || pressLatched)
            {
                paint.Color = new SKColor(0x40000000);
                canvas.DrawRect(0, 0, keySize, keySize, paint);
            }
        }
        // Bytes returns the pixel data in BGRA order, four bytes per pixel, row by row.
        var bgra = bitmap.Bytes;
        var bgr = new byte[keySize * keySize * 3];
        // Copies B, G and R of each pixel and drops A, e.g. pixel 1 reads source bytes 4 to 6 into
        // target bytes 3 to 5; the loop stops once the keySize*keySize*3 output is full.
        for (int source = 0, target = 0; target < bgr.Length; source += 4, target += 3)
        {
            bgr[target] = bgra[source];
            bgr[target + 1] = bgra[source + 1];
            bgr[target + 2] = bgra[source + 2];
        }
        return bgr;
    }

    /// <summary>
    /// Releases both fonts; RenderVisual uses them, so the instance must not render after this.
    /// </summary>
    public void Dispose()
    {
        _labelFont.Dispose();
        _detailFont.Dispose();
    }

    /// <summary>
    /// A named group checks only its own availability; no group or an unknown name counts as
    /// available when the overall light or any group is available.
    /// </summary>
    private static bool LightAvailable(StudioControlSnapshot state, string? group) => group switch
    {
        "Main" => state.IsMainLightAvailable,
        "Background" => state.IsBackgroundLightAvailable,
        "Rim" => state.IsRimLightAvailable,
        _ => state.IsLightAvailable || state.IsMainLightAvailable || state.IsBackgroundLightAvailable || state.IsRimLightAvailable
    };

    /// <summary>
    /// Unlike availability, the fallback reads only the overall IsLightEnabled flag.
    /// </summary>
    private static bool LightEnabled(StudioControlSnapshot state, string? group) => group switch
    {
        "Main" => state.IsMainLightEnabled,
        "Background" => state.IsBackgroundLightEnabled,
        "Rim" => state.IsRimLightEnabled,
        _ => state.IsLightEnabled
    };

    /// <summary>
    /// A pair argument counts as selected when either of its two tools is current; any other
    /// argument must equal the current tool name exactly, and a null argument matches only a null
    /// tool.
    /// </summary>
    private static bool ToolSelected(string? current, string? argument) => argument switch
    {
        "NavigationPair" => current is "Interact" or "Selection",
        "EraserPair" => current is "Eraser" or "VectorEraser",
        _ => string.Equals(current, argument, StringComparison.Ordinal)
    };

    /// <summary>
    /// Variants of one tool share an icon; any tool name not listed, including null, gets the
    /// generic draw icon.
    /// </summary>
    private static string ToolIcon(string? tool) => tool switch
    {
        "NavigationPair" or "Interact" => "mdi:cursor-default-click",
        "Selection" => "mdi:selection-drag",
        "EraserPair" or "Eraser" or "VectorEraser" or "PixelEraser" => "mdi:eraser",
        "Circle" or "EllipseOutline" or "EllipseFilled" => "mdi:circle-outline",
        "Rectangle" or "RectangleOutline" or "RectangleSolid" => "mdi:rectangle-outline",
        "Line" or "LineSolid" or "LineDashed" => "mdi:vector-line",
        "Arrow" or "LineArrow" => "mdi:arrow-top-right",
        "Text" or "TextOnly" => "mdi:format-text",
        "Image" => "mdi:image-outline",
        "Browser" => "mdi:web",
        "Map" => "mdi:map-outline",
        "Model3D" => "mdi:cube-outline",
        "Media" => "mdi:movie-open-outline",
        "ScreenCapture" => "mdi:monitor-screenshot",
        "Camera" => "mdi:camera-outline",
        "WebRTC" => "mdi:cellphone-link",
        _ => "mdi:draw"
    };

    /// <summary>
    /// Colors match on RGB only, so "#80FF0000" and "#FF0000" count as the same; if either side
    /// fails to parse, the key is not active.
    /// </summary>
    private static bool SameColor(string? current, string? argument) =>
        TryParseColor(current, out uint left) && TryParseColor(argument, out uint right) && (left & 0x00FFFFFFu) == (right & 0x00FFFFFFu);

    /// <summary>
    /// "#RRGGBB" (opaque) or "#AARRGGBB".
    /// </summary>
    private static bool TryParseColor(string? text, out uint color)
    {
        color = 0;
        // Only '#' followed by six or eight hex digits is accepted; anything else, including null,
        // returns false with color 0.
        if (text is not { Length: 7 or 9 } || text[0] != '#' || !uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out color))
            return false;
        // Six digits carry no alpha, so full opacity is added, e.g. "#112233" becomes 0xFF112233;
        // eight digits keep their own alpha.
        if (text.Length == 7) color |= 0xFF000000u;
        return true;
    }
}
