/*
 * Avalonia user control whose constructor loads its paired XAML markup.
 */
using Avalonia.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class CloudStoragePanel : UserControl
{
    public CloudStoragePanel()
    {
        InitializeComponent(true);
    }
}
