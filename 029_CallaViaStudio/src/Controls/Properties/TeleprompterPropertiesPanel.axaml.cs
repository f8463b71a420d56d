/*
 * Avalonia user control whose constructor only loads the layout declared in its markup.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.Properties;

public partial class TeleprompterPropertiesPanel : UserControl
{
    public TeleprompterPropertiesPanel()
    {
        InitializeComponent();
    }
}
