/*
 * Stateless rules used around DeckLink capture. On a format-change notification, NextPixelFormat
 * picks the pixel format and RequiresRestart decides, from that result and the event flags,
 * whether the stream must be restarted. StartMode picks the mode to open the input with, and
 * EnableFailure builds the user-facing message for a failed enable from its HRESULT.
 */
using System.Globalization;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// Правила выбора формата DeckLink: формат пикселей после смены сигнала,
/// режим запуска и текст ошибки включения входа.
/// </summary>
internal static class DeckLinkFormatPolicy
{
    // HRESULT, для которых сообщение об ошибке включения входа отдельное.
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);
    private const int E_FAIL = unchecked((int)0x80004005);
    private const int E_OUTOFMEMORY = unchecked((int)0x8007000E);

    /// <summary>
    /// Формат пикселей после смены цветового пространства: RGB 4:4:4 — BGRA,
    /// YCbCr 4:2:2 — YUV 10 бит при глубине 10/12 бит и разрешении, иначе YUV 8 бит.
    /// </summary>
    public static BMDPixelFormat NextPixelFormat(
        BMDVideoInputFormatChangedEvents events,
        BMDDetectedVideoInputFormatFlags detected,
        BMDPixelFormat current,
        bool allowTenBit)
    {
        // Only a colorspace change can alter the pixel format; a display mode change alone keeps
        // the current format and is handled by RequiresRestart.
        if (!events.HasFlag(BMDVideoInputFormatChangedEvents.ColorspaceChanged))
        {
            return current;
        }

        // A 12-bit signal counts as 10-bit here.
        bool ten = (detected & (BMDDetectedVideoInputFormatFlags.Depth10Bit | BMDDetectedVideoInputFormatFlags.Depth12Bit)) != 0;
        BMDPixelFormat next = current;
        if (detected.HasFlag(BMDDetectedVideoInputFormatFlags.RGB444))
        {
            next = BMDPixelFormat.Format8BitBGRA;
        }

        // The YCbCr check comes after the RGB check, so if both flags are set, YUV wins. Example:
        // YCbCr422 with Depth12Bit gives Format10BitYUV when allowTenBit is true and Format8BitYUV
        // when it is false. If neither flag is set, the format stays current.
        if (detected.HasFlag(BMDDetectedVideoInputFormatFlags.YCbCr422))
        {
            next = ten && allowTenBit ? BMDPixelFormat.Format10BitYUV : BMDPixelFormat.Format8BitYUV;
        }

        return next;
    }

    public static BMDPixelFormat StartPixelFormat(bool allowTenBit) =>
        allowTenBit ? BMDPixelFormat.Format10BitYUV : BMDPixelFormat.Format8BitYUV;

    /// <summary>
    /// Restart is needed when the pixel format changes or the display mode changed; a colorspace
    /// event that keeps 8-bit YUV on the same mode needs none.
    /// </summary>
    public static bool RequiresRestart(
        BMDVideoInputFormatChangedEvents events,
        BMDPixelFormat current,
        BMDPixelFormat next) =>
        next != current || events.HasFlag(BMDVideoInputFormatChangedEvents.DisplayModeChanged);

    /// <summary>
    /// Режим запуска: по id режима, иначе по размеру и частоте кадров (прогрессивный прежде
    /// чересстрочного), иначе режим по умолчанию.
    /// </summary>
    public static DeckLinkInputMode? StartMode(
        IReadOnlyList<DeckLinkInputMode> modes,
        bool detection,
        int width,
        int height,
        double framesPerSecond,
        bool tenBit,
        CameraVideoConnection connection = CameraVideoConnection.None,
        uint? modeId = null,
        uint? fieldDominance = null,
        long? frameRateNumerator = null,
        long? frameRateDenominator = null)
    {
        // With an explicit mode id, only an exact match counts, optionally narrowed by field
        // dominance and by the exact rate numerator and denominator; no match returns null with no
        // fallback to size or defaults.
        if (modeId is { } id)
        {
            foreach (DeckLinkInputMode mode in modes)
            {
                if (mode.Mode == id
                    && mode.SupportsYuv(tenBit, connection)
                    && (fieldDominance is not { } field || mode.FieldDominance == field)
                    && (frameRateNumerator is not { } numerator || mode.TimeScale == numerator)
                    && (frameRateDenominator is not { } denominator || mode.FrameDuration == denominator))
                {
                    return mode;
                }
            }
            return null;
        }
        DeckLinkInputMode? workingFormat = null;
        // The size search runs only for positive width and height.
        if (width > 0 && height > 0)
        {
            foreach (DeckLinkInputMode mode in modes)
            {
                if (mode.SupportsYuv(tenBit, connection) && mode.Width == width && mode.Height == height)
                {
                    // Written with negated comparisons, so a requested rate of 0 or NaN matches
                    // any mode rate; otherwise rates within 0.01 match, for example 29.97 and
                    // 29.97002.
                    bool equivalent = !(framesPerSecond > 0)
                        || !(Math.Abs(mode.FramesPerSecond - framesPerSecond) > 0.01);
                    if (!equivalent)
                    {
                        continue;
                    }

                    if (workingFormat is { } selected)
                    {
                        // Among matches of the same size and rate, a progressive mode replaces an
                        // interlaced one, and at the same scan type the lower mode id wins.
                        bool progressiveOverInterlaced = selected.Interlaced && !mode.Interlaced;
                        bool lowerModeSameScan = selected.Interlaced == mode.Interlaced && mode.Mode < selected.Mode;
                        if (!progressiveOverInterlaced && !lowerModeSameScan)
                        {
                            continue;
                        }
                    }

                    workingFormat = mode;
                }
            }
        }

        if (workingFormat is not null)
        {
            return workingFormat;
        }

        // С определением формата сначала ищется режим NTSC_i, без него — первый подходящий.
        foreach (DeckLinkInputMode mode in modes)
        {
            // With detection on, only NTSC_i is accepted here; without it, the first mode that
            // supports YUV on the connector is returned.
            if (mode.SupportsYuv(tenBit, connection) && (!detection || mode.Mode == (uint)BMDDisplayMode.NTSC_i))
            {
                return mode;
            }
        }

        // With detection on and no suitable NTSC_i, the search repeats without detection or size,
        // which returns the first suitable mode or null.
        return detection ? StartMode(modes, false, 0, 0, 0d, tenBit, connection) : null;
    }

    public static string EnableFailure(
        string name,
        int hr,
        string modeName,
        string pixelFormat,
        string connector,
        string capturedElsewhere)
    {
        // Eight uppercase hex digits; a negative HRESULT is shown in two's complement, for example
        // 80070005.
        string hex = hr.ToString("X8", CultureInfo.InvariantCulture);
        string format = modeName + " " + pixelFormat;
        // An empty connector name leaves the connector phrase out of the message.
        string on = connector.Length > 0 ? " на входе " + connector : "";
        // For access denied and E_FAIL, capturedElsewhere is appended as the end of the sentence.
        return hr switch
        {
            E_INVALIDARG => $"DeckLink «{name}»: режим {format} не принимается{on} (0x{hex}) — выберите другой формат или разъём.",
            E_ACCESSDENIED => $"DeckLink «{name}»: вход не включился в режиме {format}{on} (0x{hex}) — он {capturedElsewhere}",
            E_FAIL =>
                $"DeckLink «{name}»: вход не включился в режиме {format}{on} (0x{hex}), драйвер не назвал причину. " +
                $"Так бывает, когда вход {capturedElsewhere}",
            E_OUTOFMEMORY => $"DeckLink «{name}»: не хватило памяти для кадров режима {format}{on} (0x{hex}).",
            _ => $"DeckLink «{name}»: вход не включился в режиме {format}{on} (0x{hex}).",
        };
    }
}
