using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Layout;

/// <summary>
/// Holder in the tool-options row for the workspace's media selection; it is shown only while a
/// selection model is bound as its DataContext.
/// </summary>
public sealed class MediaSelectionControls : UserControl
{
    public MediaSelectionControls()
    {
        IsVisible = false;
        DataContextChanged += (_, _) => IsVisible = DataContext is not null;
    }
}
