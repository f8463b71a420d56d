/*
 * An Avalonia user control whose constructor only loads the layout defined in its AXAML markup.
 */
#pragma warning disable CS0104, CA1416

using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

public partial class SmartDevicesSettingsPanel : UserControl
{
    public SmartDevicesSettingsPanel()
    {
        InitializeComponent();
    }
}
