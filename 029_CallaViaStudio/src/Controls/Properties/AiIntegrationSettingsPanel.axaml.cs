/*
 * Code-behind for an Avalonia user control defined by paired markup.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

public partial class AiIntegrationSettingsPanel : UserControl
{
    public AiIntegrationSettingsPanel()
    {
        // Loads the markup, which must happen before named child controls are used.
        InitializeComponent();
    }
}
