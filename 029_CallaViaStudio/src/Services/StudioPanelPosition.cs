namespace CallaVia.Studio.Services;

/// <summary>
/// Placement of the 讲稿 / 时间线 panels. Top/bottom stack the panel full width above/below
/// the center column (the Studio timeline); left/right dock it as an IDE-style side panel
/// beside the canvas — the timeline column successively docking on the free outer side
/// (右→左→左→右 for the three panels). The XAML mapping lives in
/// <c>MainWindow.Settings</c>.
/// </summary>
public enum StudioPanelPosition
{
    /// <summary>
    /// Bottom is listed first, so it is the default(StudioPanelPosition) value.
    /// </summary>
    Bottom,
    Top,
    Left,
    Right,
}
