/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CallaVia.Studio.Controls.Properties;

public partial class GeneralCombinedSettingsPanel : UserControl
{
    public GeneralCombinedSettingsPanel()
    {
        InitializeComponent();
    }
}
