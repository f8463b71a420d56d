/*
 * Maps each OverlayWidgetKind to a new widget instance and exposes the configured default widget
 * order as the canonical ordering of kinds.
 */
using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

/// <summary>OverlayWidgetKind → 组件实例。</summary>
internal static class OverlayWidgetFactory
{
    /// <summary>kind 的规范顺序，即 <see cref="ProjectionOverlayConfig.DefaultWidgetOrder"/>。</summary>
    public static readonly IReadOnlyList<OverlayWidgetKind> CanonicalOrder = ProjectionOverlayConfig.DefaultWidgetOrder;

    /// <summary>
    /// Each call returns a fresh instance, so the caller owns it and must dispose it. Any kind not
    /// listed throws ArgumentOutOfRangeException.
    /// </summary>
    public static IOverlayWidget Create(OverlayWidgetKind kind) => kind switch
    {
        OverlayWidgetKind.Recording        => new RecordingStatusWidget(),
        OverlayWidgetKind.Broadcasting     => new StreamingStatusWidget(),
        OverlayWidgetKind.Hardware         => new HardwareLoadWidget(),
        OverlayWidgetKind.Clock            => new ClockWidget(),
        OverlayWidgetKind.Audio            => new AudioMeterWidget(),
        OverlayWidgetKind.Spectrum         => new AudioSpectrumWidget(),
        OverlayWidgetKind.NextSlidePreview => new NextSlidePreviewWidget(),
        OverlayWidgetKind.ActiveTool       => new ActiveToolWidget(),
        OverlayWidgetKind.Teleprompter     => new TeleprompterWidget(),
        OverlayWidgetKind.Captions         => new SubtitleWidget(),
        OverlayWidgetKind.SlideNavigation  => new SlideNavigationWidget(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown overlay widget kind"),
    };
}
