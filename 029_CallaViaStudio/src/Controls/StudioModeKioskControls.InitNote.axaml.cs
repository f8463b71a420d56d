using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons.Avalonia;

namespace CallaVia.Studio.Controls;

public partial class StudioModeKioskControls : UserControl
{
    /// <summary>
    /// The layout comes from the paired XAML, so InitializeComponent must run before named controls
    /// exist.
    /// </summary>
}
