/*
 * Passes the window hosting this panel to the cloud view model each time the panel is attached to
 * a visual tree.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace CallaVia.Studio.Controls.Properties;

public partial class PresentationPropertiesPanel : UserControl
{
    public PresentationPropertiesPanel()
    {
        InitializeComponent();
        
        this.AttachedToVisualTree += (s, e) =>
        {
            var window = this.FindAncestorOfType<Window>();
            // Nothing happens if no Window ancestor is found or the data context is not yet this
            // view model.
            if (window != null && DataContext is PresentationPropertiesViewModel vm)
            {
                vm.CloudViewModel.SetWindow(window);
            }
        };
    }
}
