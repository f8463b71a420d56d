/*
 * Holds the fixed preset lists that video settings choose from, and parses a resolution string
 * written as width, the '×' sign, then height. A frame-rate preset with no value counts as custom
 * and shows a localized label; otherwise it shows its number formatted for the current culture.
 * Both catalog lists are built once and exposed as static read-only lists.
 */
using System;
using System.Collections.Generic;

namespace CallaVia.Studio.ViewModels;

public sealed record VideoFrameRatePreset(int? FramesPerSecond)
{
    public bool IsCustom => FramesPerSecond is null;
    public string DisplayName => IsCustom
        ? CallaVia.Studio.Localization.LocalizationManager.Instance.Get("VideoPresetCustom")
        : FramesPerSecond!.Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
}

internal static class VideoSettingsPresetCatalog
{
    public static IReadOnlyList<VideoResolutionPreset> Resolutions { get; } =
    [
        new VideoResolutionPreset(null, null),
        new VideoResolutionPreset(7680, 4320),
        new VideoResolutionPreset(3840, 2160),
        new VideoResolutionPreset(2560, 1440),
        new VideoResolutionPreset(1920, 1080),
        new VideoResolutionPreset(1280, 720),
        new VideoResolutionPreset(854, 480),
        new VideoResolutionPreset(640, 360),
        new VideoResolutionPreset(426, 240)
    ];
    public static IReadOnlyList<VideoFrameRatePreset> FrameRates { get; } =
    [
        new VideoFrameRatePreset(null), new VideoFrameRatePreset(25),
        new VideoFrameRatePreset(30), new VideoFrameRatePreset(50), new VideoFrameRatePreset(60)
    ];

    /// <summary>
    /// Splits at the first '×' and needs a positive integer on each side: "1920×1080" gives 1920
    /// and 1080, while "×1080" (separator at index 0), "1920x1080" (no '×') and "0×720" (zero
    /// width) all return false.
    /// </summary>
    public static bool TryParseResolution(string preset, out int width, out int height)
    {
        width = 0; height = 0;
        if (string.IsNullOrWhiteSpace(preset)) return false;
        int separator = preset.IndexOf('×');
        return separator > 0 && int.TryParse(preset.AsSpan(0, separator), out width)
            && int.TryParse(preset.AsSpan(separator + 1), out height) && width > 0 && height > 0;
    }
}
