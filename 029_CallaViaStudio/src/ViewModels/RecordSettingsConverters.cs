/*
 * Turns record and streaming enum values into display text for Avalonia bindings. Each field is a
 * one-way FuncValueConverter whose lambda switches on the enum value. A value with no listed case
 * falls back to its enum member name, so a new member shows up as raw text rather than failing.
 * Views only read these shared static instances.
 */
using Avalonia.Data.Converters;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Display strings for the record settings enums.
/// The string outputs route through LocalizationManager.
/// </summary>
/// <remarks>
/// Lookup is dynamic (called from each converter's Convert lambda) rather than captured
/// at static-init time so the displayed string tracks the current language.
/// </remarks>
public static class RecordSettingsConverters
{
    /// <summary>
    /// Each container format gets its own resource key; a value not listed here displays its member
    /// name, for example "Mp4" if its case were removed.
    /// </summary>
    public static readonly IValueConverter ContainerFormatConverter = new FuncValueConverter<RecordingContainerFormat, string>(f => f switch
    {
        RecordingContainerFormat.Mp4 => LocalizationManager.Instance.Get("RecordOption_ContainerMp4"),
        RecordingContainerFormat.Mkv => LocalizationManager.Instance.Get("RecordOption_ContainerMkv"),
        RecordingContainerFormat.Mov => LocalizationManager.Instance.Get("RecordOption_ContainerMov"),
        RecordingContainerFormat.Ts => LocalizationManager.Instance.Get("RecordOption_ContainerTs"),
        _ => f.ToString()
    });

    /// <summary>
    /// Vendor encoder labels are fixed literals and read the same in every language; only the Auto
    /// and Software choices go through resource keys.
    /// </summary>
    public static readonly IValueConverter EncoderConverter = new FuncValueConverter<HardwareEncoderChoice, string>(e => e switch
    {
        HardwareEncoderChoice.Auto => LocalizationManager.Instance.Get("RecordOption_EncoderAuto"),
        HardwareEncoderChoice.Nvenc => "NVENC (NVIDIA)",
        HardwareEncoderChoice.QuickSync => "Quick Sync (Intel)",
        HardwareEncoderChoice.Amf => "AMF (AMD)",
        HardwareEncoderChoice.Vaapi => "VAAPI (Linux)",
        HardwareEncoderChoice.Software => LocalizationManager.Instance.Get("RecordOption_EncoderSoftware"),
        _ => e.ToString()
    });

    /// <summary>
    /// The three known codecs are all looked up by key, so codec labels change with the language,
    /// unlike the encoder vendor labels.
    /// </summary>
    public static readonly IValueConverter CodecConverter = new FuncValueConverter<VideoCodec, string>(c => c switch
    {
        VideoCodec.H264 => LocalizationManager.Instance.Get("RecordOption_CodecH264"),
        VideoCodec.Hevc => LocalizationManager.Instance.Get("RecordOption_CodecHevc"),
        VideoCodec.Av1 => LocalizationManager.Instance.Get("RecordOption_CodecAv1"),
        _ => c.ToString()
    });

    /// <summary>
    /// Custom has its own key, so it is labelled like the fixed presets rather than through the
    /// member-name fallback.
    /// </summary>
    public static readonly IValueConverter QualityPresetConverter = new FuncValueConverter<RecordingQualityPreset, string>(p => p switch
    {
        RecordingQualityPreset.Maximum => LocalizationManager.Instance.Get("RecordOption_QualityMaximum"),
        RecordingQualityPreset.High => LocalizationManager.Instance.Get("RecordOption_QualityHigh"),
        RecordingQualityPreset.Balanced => LocalizationManager.Instance.Get("RecordOption_QualityBalanced"),
        RecordingQualityPreset.Compact => LocalizationManager.Instance.Get("RecordOption_QualityCompact"),
        RecordingQualityPreset.Custom => LocalizationManager.Instance.Get("RecordOption_QualityCustom"),
        _ => p.ToString()
    });

    /// <summary>
    /// Named protocols are fixed upper-case literals, and unlisted ones are upper-cased with the
    /// invariant culture to match them, so a member named Foo would display as FOO.
    /// </summary>
    public static readonly IValueConverter StreamingProtocolConverter = new FuncValueConverter<StreamingProtocol, string>(protocol =>
        protocol switch
        {
            StreamingProtocol.Auto => LocalizationManager.Instance.Get("StreamingOption_Automatic"),
            StreamingProtocol.Rtmp => "RTMP",
            StreamingProtocol.Srt => "SRT",
            StreamingProtocol.Rist => "RIST",
            StreamingProtocol.Hls => "HLS",
            _ => protocol.ToString().ToUpperInvariant()
        });

    /// <summary>
    /// Platform brand names are fixed literals, while Custom and MtsLink use resource keys and so
    /// follow the selected language.
    /// </summary>
    public static readonly IValueConverter StreamingPlatformConverter = new FuncValueConverter<StreamingPlatform, string>(platform =>
        platform switch
        {
            StreamingPlatform.Custom => LocalizationManager.Instance.Get("StreamingOption_CustomPlatform"),
            StreamingPlatform.YouTube => "YouTube",
            StreamingPlatform.Twitch => "Twitch",
            StreamingPlatform.VkVideo => "VK Видео",
            StreamingPlatform.Rutube => "Rutube",
            StreamingPlatform.MtsLink => LocalizationManager.Instance.Get("StreamingOption_MtsLink"),
            _ => platform.ToString()
        });

    /// <summary>
    /// Every listed filter name comes from a resource key; unlisted filters show their member name
    /// unchanged.
    /// </summary>
    public static readonly IValueConverter ScaleFilterConverter = new FuncValueConverter<OutputScaleFilter, string>(filter =>
        filter switch
        {
            OutputScaleFilter.Bilinear => LocalizationManager.Instance.Get("StreamingOption_FilterBilinear"),
            OutputScaleFilter.Bicubic => LocalizationManager.Instance.Get("StreamingOption_FilterBicubic"),
            OutputScaleFilter.Lanczos => LocalizationManager.Instance.Get("StreamingOption_FilterLanczos"),
            OutputScaleFilter.Area => LocalizationManager.Instance.Get("StreamingOption_FilterArea"),
            _ => filter.ToString()
        });
}
