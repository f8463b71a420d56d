/*
 * Status badge in the right band, 190 wide and without a dot, showing the snapshot's clock text
 * while ShowClock is set.
 */
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;
/// <summary>顶部右侧的本地时钟胶囊，同于录制/直播。</summary>
internal sealed class ClockWidget : StatusBadgeWidget
{
    public override OverlayBandRegion Region => OverlayBandRegion.Right;
    public override int Width => 190;
    protected override bool HasDot => false;
    public override bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowClock;
    protected override string Text(ProjectionOverlaySnapshot s) => s.ClockText;
}
