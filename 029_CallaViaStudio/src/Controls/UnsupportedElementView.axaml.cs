using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>
/// A UserControl that displays information on elements that can not be displayed on BrireVia
/// </summary>
public partial class UnsupportedElementView : UserControl
{
    /// <summary>
    /// Creates a new instance of the <see cref="UnsupportedElementView"/> class.
    /// </summary>
    public UnsupportedElementView()
    {
        // Loads the XAML layout; the notice text comes from the ElementNotSupported dynamic
        // resource, so it follows resource changes.
        InitializeComponent();
    }
}
