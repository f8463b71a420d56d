/*
 * Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using CallaVia.Studio.Controls;

namespace CallaVia.Studio.Controls.Properties;

public partial class InterfacesCombinedSettingsPanel : UserControl
{
    public InterfacesCombinedSettingsPanel()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }
}
