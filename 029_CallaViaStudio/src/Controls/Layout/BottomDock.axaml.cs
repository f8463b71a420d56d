/*
 * Code-behind that only loads the control's markup through InitializeComponent.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Layout;

public partial class BottomDock : UserControl
{
    public BottomDock()
    {
        InitializeComponent();
    }
}
