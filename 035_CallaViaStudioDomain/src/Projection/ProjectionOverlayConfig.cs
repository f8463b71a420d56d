namespace CallaVia.Studio.Domain.Projection;

/// <summary>
/// HUD settings of one projection output: which widgets show, in which order, how each is
/// presented, and the display flags of the monitor itself.
/// </summary>
public sealed class ProjectionOverlayConfig
{
    /// <summary>Canonical widget order; each kind appears once, aliases left out.</summary>
    public static IReadOnlyList<OverlayWidgetKind> DefaultWidgetOrder { get; } =
    [
        OverlayWidgetKind.Recording, OverlayWidgetKind.Streaming, OverlayWidgetKind.Hardware,
        OverlayWidgetKind.Clock, OverlayWidgetKind.AudioMeter, OverlayWidgetKind.AudioSpectrum,
        OverlayWidgetKind.NextSlide, OverlayWidgetKind.ActiveTool, OverlayWidgetKind.Teleprompter,
        OverlayWidgetKind.Subtitles, OverlayWidgetKind.SlideNavigation,
    ];

    /// <summary>Null or empty means no configurable widget is shown.</summary>
    public List<OverlayWidgetKind>? EnabledWidgets { get; set; }

    /// <summary>User order; kinds it misses follow in the default order.</summary>
    public List<OverlayWidgetKind>? WidgetOrder { get; set; }

    /// <summary>Per-widget presentation, keyed by the kind's name.</summary>
    public Dictionary<string, OverlayWidgetPresentation> WidgetSettings { get; set; } = [];

    public double WidgetScale { get; set; } = 1;
    public TeleprompterOverlaySettings Teleprompter { get; set; } = new();

    /// <summary>
    /// True when the monitor keeps its own widget settings instead of the shared global ones.
    /// </summary>
    public bool HasPersonalWidgetSettings { get; set; }
    public bool ShowGrid { get; set; }
    public bool ShowSceneBackground { get; set; } = true;
    public bool MirrorHorizontal { get; set; }
    public bool ShowGesturesAndMenus { get; set; }

    public static ProjectionOverlayConfig CreateDefault() => new() { EnabledWidgets = [] };

    public bool IsWidgetEnabled(OverlayWidgetKind kind) => EnabledWidgets?.Contains(kind) == true;

    public IReadOnlyList<OverlayWidgetKind> GetEffectiveWidgetOrder()
    {
        var order = new List<OverlayWidgetKind>(DefaultWidgetOrder.Count);
        foreach (var kind in (WidgetOrder ?? []).Concat(DefaultWidgetOrder))
        {
            if (DefaultWidgetOrder.Contains(kind) && !order.Contains(kind)) order.Add(kind);
        }
        return order;
    }

    /// <summary>
    /// The global scale, times the widget's own scale when a kind is given. Non-finite or
    /// non-positive values count as 1.
    /// </summary>
    public float GetEffectiveWidgetScale(OverlayWidgetKind? kind = null)
    {
        var scale = Positive(WidgetScale);
        if (kind is { } k && WidgetSettings.GetValueOrDefault(k.ToString()) is { } presentation)
            scale *= Positive(presentation.Scale);
        return (float)scale;
    }

    public float GetEffectiveWidgetOpacity(OverlayWidgetKind kind) =>
        WidgetSettings.GetValueOrDefault(kind.ToString()) is { } presentation && double.IsFinite(presentation.Opacity)
            ? (float)Math.Clamp(presentation.Opacity, 0, 1)
            : 1f;

    public ProjectionOverlayConfig Clone() => new()
    {
        EnabledWidgets = EnabledWidgets is null ? null : [.. EnabledWidgets],
        WidgetOrder = WidgetOrder is null ? null : [.. WidgetOrder],
        WidgetSettings = WidgetSettings.ToDictionary(pair => pair.Key, pair => pair.Value.Clone()),
        WidgetScale = WidgetScale,
        Teleprompter = Teleprompter.Clone(),
        HasPersonalWidgetSettings = HasPersonalWidgetSettings,
        ShowGrid = ShowGrid,
        ShowSceneBackground = ShowSceneBackground,
        MirrorHorizontal = MirrorHorizontal,
        ShowGesturesAndMenus = ShowGesturesAndMenus,
    };

    private static double Positive(double value) => double.IsFinite(value) && value > 0 ? value : 1;
}
