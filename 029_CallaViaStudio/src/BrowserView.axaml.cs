/*
 * Hosts a browser view model and copies each change of its Address onto the webview element; it
 * subscribes only when the model reports support and the webview exists.
 */
using Avalonia;
using Avalonia.Controls;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.Services;
using System.ComponentModel;

namespace CallaVia.Studio;

public partial class BrowserView : UserControl
{
    public BrowserViewModel? ViewModel => DataContext as BrowserViewModel;

    public BrowserView(BrowserViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Runs after DataContext is set, because SetupBindings reads ViewModel, which stays null
        // until then.
        SetupBindings();
    }

    public BrowserView() : this(new BrowserViewModel(AppServices.CompatibilityService))
    {
    }

    private void SetupBindings()
    {
        if (ViewModel?.IsSupported == true && webview != null)
        {
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BrowserViewModel.Address) && webview != null && ViewModel != null)
        {
            webview.Address = ViewModel.Address;
        }
    }
}
