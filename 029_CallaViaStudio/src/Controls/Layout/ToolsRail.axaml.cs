/*
 * Keeps the rail's tool shortcut hints current while the control is loaded. It refreshes them
 * through ToolShortcutHints.Refresh when the culture changes or when the key-binding service
 * reports changed bindings. That service is taken from a MainViewModel data context on load and on
 * later context changes, and it is released on unload.
 */
using Avalonia.Controls;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Layout;

public partial class ToolsRail : UserControl
{
    private IKeyBindingService? _shortcutSource;

    public ToolsRail()
    {
        InitializeComponent();
        // Context changes before load are ignored, because OnLoaded reads the service then.
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        LocalizationManager.Instance.CultureChanged += RefreshShortcutHints;
        SetShortcutSource((DataContext as MainViewModel)?.KeyBindingService);
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        LocalizationManager.Instance.CultureChanged -= RefreshShortcutHints;
        SetShortcutSource(null);
        base.OnUnloaded(e);
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (IsLoaded)
        {
            SetShortcutSource((DataContext as MainViewModel)?.KeyBindingService);
        }
    }

    private void OnProjectionSettingsClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Without a MainWindow host and a MainViewModel context, the click does nothing.
        if (TopLevel.GetTopLevel(this) is not MainWindow window)
        {
            return;
        }

        if (DataContext is MainViewModel mainViewModel)
        {
            window.OpenSettingsWindow(mainViewModel.Settings.StudioPage, false, false, true);
        }
    }

    internal void SetShortcutSource(IKeyBindingService? source)
    {
        // Detaching the old service first keeps one handler attached, so swapping or clearing
        // leaves no stale subscription.
        if (_shortcutSource != null)
        {
            _shortcutSource.BindingsChanged -= OnShortcutBindingsChanged;
        }

        _shortcutSource = source;
        if (_shortcutSource != null)
        {
            _shortcutSource.BindingsChanged += OnShortcutBindingsChanged;
        }

        // Also runs for a null source, so hints reflect the cleared state.
        RefreshShortcutHints();
    }

    private void OnShortcutBindingsChanged(object? sender, System.EventArgs e)
    {
        // Bindings may change off the UI thread, so the refresh is posted unless already on it.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            RefreshShortcutHints();
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshShortcutHints);
    }

    private void RefreshShortcutHints()
    {
        ToolShortcutHints.Refresh(this, _shortcutSource);
    }
}
