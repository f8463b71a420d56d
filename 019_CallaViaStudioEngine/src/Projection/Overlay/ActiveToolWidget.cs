/*
 * Status badge in the left band, 300 wide, showing the snapshot's active-tool text while
 * ShowActiveTool is set; the StatusBadgeWidget base draws it, configured here to have no dot and
 * centred text.
 */
using CallaVia.Studio.Domain.Projection;

namespace CallaVia.Studio.Engine.Projection.Overlay;

/// <summary>顶部左侧的当前工具徽章（与录制/直播同款胶囊），无圆点，文字居中显示当前工具。</summary>
internal sealed class ActiveToolWidget : StatusBadgeWidget
{
    public override OverlayBandRegion Region => OverlayBandRegion.Left;
    public override int Width => 300;
    protected override bool HasDot => false;
    protected override bool CenterText => true;

    public override bool IsVisible(ProjectionOverlaySnapshot s) => s.ShowActiveTool;
    protected override string Text(ProjectionOverlaySnapshot s) => s.ActiveToolText;
}
