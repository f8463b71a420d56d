/*
 * Status badge in the left band, 240 wide, showing the snapshot's recording text after a red dot
 * while ShowRecording is set.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

/// <summary>顶部左侧的录制状态胶囊（红点 + 计时/状态文字，如「● 录制中 00:05:32」「● 正在停止录制…」）。</summary>
internal sealed class RecordingStatusWidget : StatusBadgeWidget
{
    public override OverlayBandRegion Region => OverlayBandRegion.Left;
    public override int Width => 240;
    public override bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowRecording;
    protected override SKColor DotColor => new(230, 40, 40, 255);
    protected override string Text(ProjectionOverlaySnapshot s) => s.RecordingText;
}
