using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Projection;

    /// <summary>
    /// A display-only HUD widget kind drawn over the already-composed image.
    /// This is a fixed, finite kind set of streaming / monitoring info, each
    /// instantiated at most once.
    /// </summary>

    [JsonConverter(typeof(JsonStringEnumConverter<OverlayWidgetKind>))]
    public enum OverlayWidgetKind
    {
        Recording,
        Streaming,
        Hardware,
        Clock,
        AudioMeter,
        AudioSpectrum,
        NextSlide,
        ActiveTool,
        Teleprompter,
        Subtitles,
        SlideNavigation,
        Audio = AudioMeter,
        Broadcasting = Streaming,
        Captions = Subtitles,
        NextSlidePreview = NextSlide,
        Spectrum = AudioSpectrum,
        Subtitle = Subtitles,
    }
