using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

/// <summary>
/// Studio mode 顶部「录制中」提示。样式：
/// 1. 圆角胶囊底板；
/// 2. 红点 + 已录制时长（monospace）；
/// 3. 有时长上限时显示剩余时长，否则显示「不限时」说明；
/// 4. 右侧节目音频电平脉冲圆圈；节目音频未激活时显示静音图标。
/// </summary>
public partial class StudioModeRecordingIndicator : UserControl
{
    public StudioModeRecordingIndicator()
    {
        // The XAML sets DataContext to null, so bindings stay empty until a
        // StudioModePanelViewModel is assigned.
        InitializeComponent();
    }
}
