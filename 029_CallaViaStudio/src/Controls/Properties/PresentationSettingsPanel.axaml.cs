/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

public partial class PresentationSettingsPanel : UserControl
{
    public PresentationSettingsPanel()
    {
        InitializeComponent();
    }
}
