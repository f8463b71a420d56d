/*
 * Runs one Shelly discovery search at a time through the injected service, copies the found
 * candidates into an observable list and picks a localization key describing the outcome.
 * SearchAsync claims the single search slot under a lock, awaits the service with its own
 * cancellation source, then sets the status key from the result or from the caught exception.
 * Cancel and Dispose share that lock to reach the running search's source. After every attempt,
 * RefreshState raises the property and command notifications, unless the model has been disposed.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.LightControl;

using RelayCommand = CallaVia.Studio.Domain.Presentation.RelayCommand;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Runs one non-overlapping device discovery at a time and exposes the found
/// candidates together with a localized status.
/// </summary>
public sealed class ShellyDiscoveryViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Not disposed here; Dispose only cancels the running search.
    /// </summary>
    private readonly IShellyDiscoveryService _service;
    /// <summary>
    /// Guards reads and writes of _search so Cancel never races the slot being claimed or released.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Non-null only while a search owns the slot; a second SearchAsync call returns at once while
    /// it is set.
    /// </summary>
    private CancellationTokenSource? _search;
    /// <summary>
    /// An int so Dispose can flip it with Interlocked.Exchange; 1 means disposed.
    /// </summary>
    private int _disposed;
    private bool _searching;
    /// <summary>
    /// An empty key means no status yet: HasStatus is false and StatusText is empty.
    /// </summary>
    private string _statusKey = "";

    public ObservableCollection<ShellyDiscoveryCandidate> Candidates { get; } = new();
    public ICommand SearchCommand { get; }
    public ICommand CancelCommand { get; }
    public bool IsSearching => _searching;
    /// <summary>
    /// The localized text is used as a format string with the candidate count as its only argument,
    /// so it is rebuilt on every read and follows the current culture.
    /// </summary>
    public string StatusText => _statusKey.Length == 0
        ? ""
        : string.Format(CultureInfo.CurrentCulture,
            LocalizationManager.Instance.Get(_statusKey), Candidates.Count);
    public bool HasStatus => _statusKey.Length > 0;

    public ShellyDiscoveryViewModel(IShellyDiscoveryService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        // Search is enabled only while idle and not disposed.
        SearchCommand = new AsyncCommand(
            SearchAsync,
            () => !IsSearching && Volatile.Read(ref _disposed) == 0);
        CancelCommand = new Command(Cancel, () => IsSearching);
    }

    internal async Task SearchAsync()
    {
        // Created before the lock so the outer finally disposes it even when the attempt is
        // rejected.
        var attempt = new CancellationTokenSource();
        try
        {
            lock (_gate)
            {
                // Rejects the attempt if another search holds the slot or the model is disposed.
                if (_search != null || Volatile.Read(ref _disposed) != 0) return;
                _search = attempt;
            }
            _searching = true;
            try
            {
                RefreshState();
                // Catches a Cancel that arrived while RefreshState was raising its notifications.
                attempt.Token.ThrowIfCancellationRequested();
                ShellyDiscoveryResult result = await _service.FindAsync(attempt.Token);
                attempt.Token.ThrowIfCancellationRequested();
                // Stops before touching Candidates if the model was disposed during the await.
                if (Volatile.Read(ref _disposed) != 0) return;
                Candidates.Clear();
                foreach (ShellyDiscoveryCandidate candidate in result.Candidates)
                {
                    // A cancel or dispose during the copy returns early; the finally still runs
                    // and the previous status key stays.
                    if (attempt.IsCancellationRequested || Volatile.Read(ref _disposed) != 0) return;
                    Candidates.Add(candidate);
                }
                if (!result.Failures.IsDefaultOrEmpty)
                    DiagnosticsLogger.Warn("ShellyDiscovery",
                        $"Partial discovery: interfaces={result.InterfaceCount}; failures={string.Join(',', result.Failures)}");
                // A limited result or any failure gives Partial. Otherwise no interfaces gives
                // NoNetwork, then zero candidates gives Empty, else Found. For example, no
                // failures, 2 interfaces and 0 candidates give Empty.
                _statusKey = result.WasLimited
                    ? "SmartDevices_DiscoveryPartial"
                    : result.Failures.IsDefaultOrEmpty
                        ? result.InterfaceCount == 0
                            ? "SmartDevices_DiscoveryNoNetwork"
                            : Candidates.Count == 0
                                ? "SmartDevices_DiscoveryEmpty"
                                : "SmartDevices_DiscoveryFound"
                        : "SmartDevices_DiscoveryPartial";
            }
            catch (OperationCanceledException) when (attempt.IsCancellationRequested)
            {
                _statusKey = "SmartDevices_DiscoveryCancelled";
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("ShellyDiscovery", ex);
                _statusKey = "SmartDevices_DiscoveryFailed";
            }
            finally
            {
                lock (_gate) _search = null;
                _searching = false;
                if (Volatile.Read(ref _disposed) == 0) RefreshState();
            }
        }
        finally
        {
            attempt.Dispose();
        }
    }

    public void Cancel()
    {
        // Does nothing when no search is running.
        lock (_gate)
            _search?.Cancel();
    }

    public void RefreshLocalization()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Re-raises StatusText so the bound text is re-read in the current language.
        OnPropertyChanged(nameof(StatusText));
    }

    private void RefreshState()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        OnPropertyChanged(nameof(IsSearching));
        // Checked again because a handler of the first notification may have disposed the model.
        if (Volatile.Read(ref _disposed) != 0) return;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(HasStatus));
        ((AsyncCommand)SearchCommand).RaiseCanExecuteChanged();
        ((Command)CancelCommand).RaiseCanExecuteChanged();
    }

    /// <summary>Cancels UI-owned work. The injected discovery service is owned by its application graph.</summary>
    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancels any running search; that search's own finally then releases the slot.
        Cancel();
    }
}
