using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class CameraPropertiesPanel : UserControl
{
    private bool _isLoaded;

    public CameraPropertiesPanel()
    {
        InitializeComponent();
        SettingsHost.DataContext = App.Services?.GetService<CameraSettingsViewModel>();
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _isLoaded = true;
        Rebind();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        _isLoaded = false;
        // Unbinds before base.OnUnloaded so the shared view-model holds no element after this
        // panel leaves the tree.
        ClearBinding(SettingsHost.DataContext as CameraSettingsViewModel);
        base.OnUnloaded(e);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // DataContext changes before load are ignored; OnLoaded rebinds once the ancestor panel
        // can be found.
        if (_isLoaded)
            Rebind();
    }

    /// <summary>
    /// Wire the shared <see cref="CameraSettingsViewModel"/> to the element currently
    /// owning <c>DataContext</c> — identified by resolving the enclosing
    /// <see cref="ElementPropertiesPanel"/>'s <c>ElementPropertiesViewModel</c> and
    /// checking that its <c>SelectedElement.Properties</c> is exactly this panel's
    /// <c>CameraProperties</c>. Any other element's <c>CameraProperties</c> instance
    /// won't match, so the shared view-model is cleared instead of being bound to it.
    ///
    /// The view-model is resolved from the DI container rather than owned per-panel.
    /// </summary>
    private void Rebind()
    {
        // Any non-camera DataContext, including null, unbinds the shared view-model but keeps it
        // on the host.
        if (!(DataContext is CameraProperties props))
        {
            ClearBinding(SettingsHost.DataContext as CameraSettingsViewModel);
            return;
        }

        var vm = App.Services?.GetService<CameraSettingsViewModel>();
        if (vm is null)
        {
            SettingsHost.DataContext = null;
            return;
        }

        var host = this.FindAncestorOfType<ElementPropertiesPanel>();
        var selected = (host?.DataContext as ElementPropertiesViewModel)?.SelectedElement;
        // Another element's CameraProperties never matches by reference, so the shared view-model
        // is cleared rather than bound to it; a missing ancestor panel or no selection clears it
        // too.
        if (selected is null || !ReferenceEquals(selected.Properties, props))
        {
            ClearBinding(vm);
            return;
        }

        vm.BindToElement(selected);
        SettingsHost.DataContext = vm;
    }

    private void ClearBinding(CameraSettingsViewModel? vm)
    {
        if (vm is null)
        {
            SettingsHost.DataContext = null;
            return;
        }

        // Keeps the view-model as the host's DataContext after clearing its element; only a null
        // view-model empties the host.
        vm.BindToElement(null);
        SettingsHost.DataContext = vm;
    }
}
