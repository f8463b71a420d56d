/*
 * A toolbar control that keeps its keyboard-shortcut hints in step with the current key-binding
 * service and culture, and passes toolbar clicks on to the main window or view model. While
 * loaded, it listens for culture changes and for BindingsChanged on the service taken from a
 * MainViewModel data context. Unloading drops both subscriptions. The streaming button either
 * toggles streaming or raises StreamingSettingsRequested when toggling is not possible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace CallaVia.Studio.Controls.Layout
{
    public partial class ToolbarPanel : UserControl
    {
        /// <summary>
        /// The service whose BindingsChanged handler is attached. Only SetShortcutSource swaps it,
        /// so the handler is never left on an old service.
        /// </summary>
        private IKeyBindingService? _shortcutSource;

        public event EventHandler? StreamingSettingsRequested;

        public ToolbarPanel()
        {
            InitializeComponent();
            DataContextChanged += OnToolbarDataContextChanged;
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            LocalizationManager.Instance.CultureChanged += RefreshShortcutHints;
            SetShortcutSource((DataContext as MainViewModel)?.KeyBindingService);
        }

        protected override void OnUnloaded(RoutedEventArgs e)
        {
            LocalizationManager.Instance.CultureChanged -= RefreshShortcutHints;
            SetShortcutSource(null);
            base.OnUnloaded(e);
        }

        private void OnToolbarDataContextChanged(object? sender, EventArgs e)
        {
            // Ignored before load because OnLoaded reads the data context itself, which avoids
            // subscribing while the control is not in the tree.
            if (IsLoaded)
                SetShortcutSource((DataContext as MainViewModel)?.KeyBindingService);
        }

        internal void SetShortcutSource(IKeyBindingService? source)
        {
            // Detach from the previous service first, so a replaced service no longer triggers
            // refreshes here.
            if (_shortcutSource != null)
                _shortcutSource.BindingsChanged -= OnShortcutBindingsChanged;

            _shortcutSource = source;

            if (_shortcutSource != null)
                _shortcutSource.BindingsChanged += OnShortcutBindingsChanged;

            // Runs even when the source is null, so the hints reflect having no bindings.
            RefreshShortcutHints();
        }

        private void OnShortcutBindingsChanged(object? sender, EventArgs e)
        {
            // Hints update controls, so a change raised on another thread is posted to the UI
            // dispatcher.
            if (Dispatcher.UIThread.CheckAccess())
            {
                RefreshShortcutHints();
                return;
            }

            Dispatcher.UIThread.Post(RefreshShortcutHints);
        }

        private void RefreshShortcutHints()
        {
            ToolShortcutHints.Refresh(this, _shortcutSource);
        }

        private void OnOpenTakesClick(object sender, RoutedEventArgs e)
        {
            if (TopLevel.GetTopLevel(this) is MainWindow mainWindow)
            {
                mainWindow.OpenTakesWorkspace();
            }
        }

        private void OnStreamingButtonClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
                return;

            // Clicks are ignored while a start or stop is still in progress.
            if (vm.StreamingStatus.IsChangingState)
                return;

            // If streaming cannot be toggled, the host is asked to show streaming settings
            // instead.
            if (!vm.CanToggleStreaming)
            {
                StreamingSettingsRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (vm.ToggleStreamingCommand.CanExecute(null))
                vm.ToggleStreamingCommand.Execute(null);
        }
    }
}
