/*
 * Shows whether one dependency is present by running a supplied probe, and can run an optional
 * install or remove delegate, turning each outcome into a state key that is looked up as a
 * localized resource. CheckAsync, InstallAsync and ActAsync run their delegates on the thread pool
 * and share a generation counter, so a check that finishes after a later check, install or remove
 * has begun discards its result. Each state change raises one property-changed notification that
 * refreshes every binding. The optional changed callback runs after installs, removals and checks
 * that notify consumers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using CallaVia.Studio.Commands;

namespace CallaVia.Studio.ViewModels
{
    public sealed class DependencyItemViewModel : BaseViewModel
    {
        private readonly Func<bool> _probe;
        private readonly Func<IProgress<DependencyProgress>?, CancellationToken, Task>? _install;
        private readonly Func<Task>? _changed;
        private readonly Func<Task>? _remove;
        private bool _checkSucceeded;
        /// <summary>
        /// Every check, install and remove increments this counter. A pending check compares the
        /// value it captured against it to tell whether its result is stale.
        /// </summary>
        private int _checkGeneration;
        private CancellationTokenSource? _cancellation;
        private bool _busy;
        private bool _installed;
        private bool _canCancel;
        private double _progress;
        private string _state = "Checking";
        private string _detail = "";
        private readonly string _name;
        private readonly string _description;

        public string Name => Localized(_name);
        public string Version { get; }
        public string Description => Localized(_description);
        public bool HasVersion => !string.IsNullOrWhiteSpace(Version);
        public string Size { get; }
        public bool HasSize => !string.IsNullOrWhiteSpace(Size);
        public bool CheckSucceeded => _checkSucceeded;
        /// <summary>
        /// When the dependency is installed the action is removal, otherwise installation. The
        /// action is enabled only if the delegate for that direction was supplied.
        /// </summary>
        public bool CanAct => !_busy && (_installed ? _remove != null : _install != null);
        public string ActionLabel => Avalonia.Application.Current?.FindResource(
                _installed ? "Dependencies_Remove" : "Dependencies_Install") as string ?? (_installed ? "Remove" : "Install");
        /// <summary>
        /// Status text appears while busy or for states that need attention. It stays hidden for
        /// Ready, NotInstalled and Checking, since checking does not set the busy flag.
        /// </summary>
        public bool ShowStatus => _busy || _state is "Failed" or "Unsupported" or "Missing" or "Cancelled";
        public bool IsBusy => _busy;
        public bool IsInstalled => _installed;
        public bool CanInstall => !_busy && !_installed && _install != null;
        public bool HasInstaller => _install != null;
        public bool CanCheck => !_busy;
        public bool CanCancel => _canCancel;
        public double Progress => _progress;
        /// <summary>
        /// The state string doubles as a resource-key suffix: "Missing" looks up
        /// "Dependencies_Missing" and falls back to the raw state if there is no such resource.
        /// </summary>
        public string Status => Avalonia.Application.Current?.FindResource("Dependencies_" + _state) as string ?? _state;
        public string Detail => _detail;
        public bool HasDetail => !string.IsNullOrWhiteSpace(_detail);
        public ICommand CheckCommand { get; }
        public ICommand InstallCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ActionCommand { get; }

        public DependencyItemViewModel(string name, string version, string description, Func<bool> probe,
            Func<IProgress<DependencyProgress>?, CancellationToken, Task>? install = null, Func<Task>? changed = null,
            string size = "", Func<Task>? remove = null)
        {
            _name = name;
            Version = version;
            _description = description;
            _probe = probe;
            _install = install;
            _changed = changed;
            Size = size;
            _remove = remove;
            // The lambda calls CheckAsync with its default, so checks started by the command
            // always notify consumers.
            CheckCommand = new AsyncCommand(() => CheckAsync());
            InstallCommand = new AsyncCommand(InstallAsync);
            CancelCommand = new Command(Cancel);
            ActionCommand = new AsyncCommand(ActAsync);
        }

        public async Task ActAsync()
        {
            if (!CanAct)
                return;
            // Bumping the generation invalidates any check still running, so it cannot overwrite
            // the outcome of this action.
            _checkGeneration++;
            _checkSucceeded = false;
            if (!_installed)
            {
                await InstallAsync();
                return;
            }

            _busy = true;
            _detail = "";
            _state = "Removing";
            Notify();
            try
            {
                await Task.Run(_remove!);
                // After removal the probe is run again rather than assuming the dependency is now
                // absent.
                _installed = await Task.Run(_probe);
                _state = _installed ? "Ready" : "NotInstalled";
            }
            catch (Exception ex)
            {
                _state = "Failed";
                _detail = ex.Message;
            }
            finally
            {
                _busy = false;
                Notify();
            }
            // This runs after failures too, because exceptions are caught above.
            if (_changed != null)
                await _changed();
        }

        public async Task CheckAsync(bool notifyConsumers = true)
        {
            var generation = ++_checkGeneration;
            _checkSucceeded = false;
            _state = "Checking";
            Notify();
            var succeeded = false;
            try
            {
                var installed = await Task.Run(_probe);
                // A newer operation started while the probe ran, so this returns without touching
                // state, notifying, or calling the changed callback.
                if (generation != _checkGeneration)
                    return;
                _installed = installed;
                // If the probe finds nothing, the state is Unsupported when no installer was
                // supplied and Missing when one was.
                _state = _installed ? "Ready" : (_install == null ? "Unsupported" : "Missing");
                succeeded = true;
            }
            catch (Exception ex)
            {
                if (generation != _checkGeneration)
                    return;
                SetFailure(ex);
            }
            // This is true only for a successful, non-stale check that notifies consumers; quiet
            // checks leave it false.
            _checkSucceeded = succeeded && notifyConsumers;
            Notify();
            if (notifyConsumers && _changed != null)
                await _changed();
        }

        public async Task InstallAsync()
        {
            if (!CanInstall || _install == null)
                return;
            _checkGeneration++;
            _checkSucceeded = false;
            _busy = true;
            _canCancel = true;
            _progress = 0;
            _detail = "";
            _state = "Downloading";
            Notify();
            using var cancellation = new CancellationTokenSource();
            // Cancel reaches the source through this field. The finally block clears it before the
            // using declaration disposes the source.
            _cancellation = cancellation;
            try
            {
                // Progress<T> captures the current synchronization context, so ReportProgress is
                // posted back to it rather than running on the installer's thread.
                var progress = new Progress<DependencyProgress>(ReportProgress);
                // The same token goes to the installer and to Task.Run, and either one's
                // OperationCanceledException leads to the Cancelled state.
                await Task.Run(() => _install(progress, cancellation.Token), cancellation.Token);
                _installed = await Task.Run(_probe);
                _state = _installed ? "Ready" : "Missing";
            }
            catch (OperationCanceledException)
            {
                _state = "Cancelled";
            }
            catch (Exception ex)
            {
                SetFailure(ex);
            }
            finally
            {
                _cancellation = null;
                _busy = false;
                _canCancel = false;
                Notify();
            }
            if (_changed != null)
                await _changed();
        }

        private void SetFailure(Exception ex)
        {
            _installed = false;
            // PlatformNotSupportedException maps to Unsupported and any other exception to Failed.
            // The message is kept as the detail text.
            _state = ex is PlatformNotSupportedException ? "Unsupported" : "Failed";
            _detail = ex.Message;
        }

        private void ReportProgress(DependencyProgress progress)
        {
            // Reports posted after the install has finished are ignored so they cannot overwrite
            // the final state.
            if (!_busy)
                return;
            // The fraction is scaled to a percentage and clamped: 0.42 gives 42, and 1.3 gives
            // 100.
            _progress = Math.Clamp(progress.Fraction * 100, 0, 100);
            _canCancel = progress.CanCancel;
            // The reporter's CanCancel flag also picks the phase label: a cancellable phase shows
            // Downloading, otherwise Installing.
            _state = progress.CanCancel ? "Downloading" : "Installing";
            Notify();
        }

        private void Cancel()
        {
            if (_canCancel)
                _cancellation?.Cancel();
        }

        private void Notify()
        {
            // An empty property name tells bindings that every property has changed.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// The localized getters look up resources on each read, so raising the notification again
        /// picks up text for the new language.
        /// </summary>
        internal void RefreshLocalizedText()
        {
            Notify();
        }

        private static string Localized(string text)
        {
            return Avalonia.Application.Current?.FindResource(text) as string ?? text;
        }
    }
}
