using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CallaVia.Studio.ViewModels;
using WebViewControl;

namespace CallaVia.Studio.Controls;

/// <summary>
/// A UserControl that displays WebRTC content in an embedded web view
/// </summary>
public partial class WebRTCView : UserControl
{
    /// <summary>
    /// Creates a new WebRTCView instance.
    /// </summary>
    public WebRTCView()
    {
        InitializeComponent();
        // Runs before the other constructor's body, so a default view model is always built first
        // and then replaced there.
        DataContext = new WebRTCViewModel(Services.AppServices.CompatibilityService);
    }

    /// <summary>
    /// Creates a new WebRTCView instance.
    /// </summary>
    /// <param name="viewModel">The ViewModel to use.</param>
    public WebRTCView(WebRTCViewModel viewModel) : this()
    {
        // Overrides the default view model set by this().
        DataContext = viewModel;
    }
}
