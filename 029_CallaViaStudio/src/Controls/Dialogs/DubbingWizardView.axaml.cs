/*
 * Hosts a dubbing wizard view model as a dialog control and ties the model's lifetime to the
 * control. The model is taken from DataContext, initialized after load, and closed when the
 * control closes, is detached, or gets a different DataContext. Every handler shares the _closed
 * flag. The async handlers re-check that flag and the captured model after each await, so late
 * results never reach a closed or replaced model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Dubbing;

namespace CallaVia.Studio.Controls.Dialogs
{
    public partial class DubbingWizardView : UserControl
    {
        private DubbingWizardViewModel? _vm;
        /// <summary>
        /// Once set, this flag never resets, and any view model assigned afterwards is closed as
        /// soon as it arrives.
        /// </summary>
        private bool _closed;

        public DubbingWizardView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            DetachedFromVisualTree += OnDetached;
        }

        /// <summary>Raised when the user dismisses the dialog.</summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// Closes the view model and disables the view. This is idempotent
        /// and also runs when the view is detached from the visual tree.
        /// </summary>
        public void Close()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            _vm?.Close();
            IsEnabled = false;
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            var next = DataContext as DubbingWizardViewModel;
            // Assigning the same instance again does nothing. A different one closes the previous
            // model, so only the current model stays open.
            if (!ReferenceEquals(_vm, next))
            {
                _vm?.Close();
                _vm = next;
                if (_closed)
                {
                    _vm?.Close();
                }
            }
        }

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Dependencies are refreshed before initialization. _closed is checked only after the
            // await because the view may close while it runs.
            await DependencyAvailability.Instance.RefreshAsync();
            if (!_closed && _vm is { } vm)
            {
                try
                {
                    await vm.InitializeAsync();
                }
                catch (Exception ex)
                {
                    // The error is reported only if this model is still the current, open one;
                    // otherwise it is dropped.
                    if (!_closed && ReferenceEquals(vm, _vm))
                    {
                        vm.ReportError(ex);
                    }
                }
            }
        }

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Close();
        }

        private async void OnPickVideo(object? sender, RoutedEventArgs e)
        {
            var vm = _vm;
            if (_closed || vm is null)
            {
                return;
            }
            // Returns without picking if the control is not hosted in a top-level window.
            var top = TopLevel.GetTopLevel(this);
            if (top is null)
            {
                return;
            }
            try
            {
                var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = GetString("Dub_PickVideo"),
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType(GetString("Dub_PickVideo"))
                        {
                            Patterns = MediaFileFormats.VideoPatterns
                        }
                    }
                });
                // A cancelled picker yields an empty list, so file is null and nothing is loaded.
                var file = picked.FirstOrDefault();
                if (!_closed && ReferenceEquals(vm, _vm) && file is not null)
                {
                    vm.LoadPickedVideo(file.Path.LocalPath);
                }
            }
            catch (Exception ex)
            {
                if (!_closed && ReferenceEquals(vm, _vm))
                {
                    vm.ReportError(ex);
                }
            }
        }

        private void OnClose(object? sender, RoutedEventArgs e)
        {
            if (_closed)
            {
                return;
            }
            // Closing happens before the event is raised, and the guard above ensures a second
            // click raises nothing.
            Close();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private string GetString(string key) =>
            LocalizationManager.Instance.Get(key);
    }
}
