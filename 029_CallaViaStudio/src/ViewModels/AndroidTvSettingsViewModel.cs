/*
 * Keeps a list of Android TV targets in sync with the saved settings and exposes commands to add,
 * remove, pair, look up MAC addresses and switch power. On first use it copies any Wake-on-LAN
 * rows into the target list once. Every operation goes through a single busy flag, so only one
 * runs at a time. Pairing takes two steps: the first call opens a session that is held in fields,
 * and a later call either completes it or cancels it, with editing blocked in between.
 * Programmatic writes set the updating flag so the change handlers neither save nor notify.
 * Disposal cancels the shared lifetime token, and the async disposal then waits for the last
 * operation and any session cleanup.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.AndroidTv;

using RelayCommand = CallaVia.Studio.Domain.Presentation.RelayCommand;

namespace CallaVia.Studio.ViewModels;

public sealed class AndroidTvSettingsViewModel : BaseViewModel, IDisposable, IAsyncDisposable
{
    private readonly AppSettings _settings;
    private readonly IAndroidTvService _service;
    /// <summary>
    /// Cancelled in Dispose and linked into every service call, so disposal aborts work that is
    /// still running.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Records which rows have OnTargetChanged attached, so each handler is detached once; the set
    /// gives a row that appears twice in Targets only one subscription.
    /// </summary>
    private readonly HashSet<AndroidTvTarget> _observed = [];
    /// <summary>
    /// The session, target, device snapshot and cancellation source are set together when pairing
    /// starts and cleared together when it completes or is cancelled.
    /// </summary>
    private IAndroidTvPairingSession? _pairing;
    private AndroidTvTarget? _pairingTarget;
    private AndroidTvDevice? _pairingDevice;
    private CancellationTokenSource? _pairingCancellation;
    private bool _busy;
    /// <summary>
    /// While true, OnCollectionChanged skips its save and OnTargetChanged skips Notify, so writes
    /// made by this class do not trigger duplicate saves.
    /// </summary>
    private bool _updating;
    private string _status;
    /// <summary>
    /// Holds the most recently started task so that DisposeAsync can await it.
    /// </summary>
    private Task _operation = Task.CompletedTask;
    private Task _cleanup = Task.CompletedTask;
    /// <summary>
    /// Kept as an int so that Interlocked.Exchange makes Dispose run only once.
    /// </summary>
    private int _disposed;
    private bool IsDisposed => Volatile.Read(ref _disposed) == 1;

    public AndroidTvSettingsViewModel(AppSettings settings, IAndroidTvService service)
    {
        _settings = settings;
        _service = service;
        // The migration runs once. It copies Wake-on-LAN rows only when no Android TV targets
        // exist, and it sets the flag even when the list already has rows.
        if (!settings.AndroidTvTargetsMigrated)
        {
            if (settings.AndroidTvTargets.Count == 0)
            {
                settings.AndroidTvTargets = settings.WakeOnLanTargets.Select(row => new AndroidTvTarget
                {
                    Host = row.IpAddress,
                    MacAddress = row.MacAddress
                }).ToList();
            }
            settings.AndroidTvTargetsMigrated = true;
            if (!settings.SaveDurably().Succeeded)
            {
                _status = Text("Atv_SaveFailed");
            }
        }
        // Null entries from the stored list are dropped.
        Targets = new ObservableCollection<AndroidTvTarget>(settings.AndroidTvTargets.Where(target => target is not null));
        ObserveTargets();
        Targets.CollectionChanged += OnCollectionChanged;
        // Adding is capped at 64 rows, which matches the limit checked before any power request.
        AddCommand = new Command(() => Targets.Add(new AndroidTvTarget()), () => CanEdit && Targets.Count < 64);
        RemoveCommand = new AsyncCommand<AndroidTvTarget?>(RemoveAsync, row => CanEdit && row is not null);
        PairCommand = new AsyncCommand<AndroidTvTarget?>(PairAsync, row => CanEdit && row is not null && !string.IsNullOrWhiteSpace(row.Host));
        // These commands check only the busy flag and the session, because CanEdit is always false
        // while a session exists.
        CompletePairCommand = new AsyncCommand(async () => await CompletePairAsync(), () => !IsBusy && HasPairing);
        CancelPairCommand = new AsyncCommand(async () => await CancelPairAsync(), () => !IsBusy && HasPairing);
        ResolveMacCommand = new AsyncCommand<AndroidTvTarget?>(ResolveMacAsync, row => CanEdit && row is not null && !string.IsNullOrWhiteSpace(row.Host));
        PowerOnCommand = new AsyncCommand(async () => await SetPowerAsync(true), () => CanEdit && HasTargets);
        PowerOffCommand = new AsyncCommand(async () => await SetPowerAsync(false), () => CanEdit && HasTargets);
    }

    public ObservableCollection<AndroidTvTarget> Targets { get; }
    /// <summary>
    /// A row counts as a target when it has either a host or a MAC address.
    /// </summary>
    public bool HasTargets => Targets.Any(target => !string.IsNullOrWhiteSpace(target.Host) || !string.IsNullOrWhiteSpace(target.MacAddress));
    public bool HasPairing => _pairing is not null;
    public bool CanEdit => !IsBusy && !HasPairing;
    public event EventHandler? StateChanged;
    public bool IsBusy
    {
        get => _busy;
        // A change in the busy flag re-evaluates every command's availability.
        private set { if (SetProperty(ref _busy, value)) { Notify(); } }
    }
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }
    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand PairCommand { get; }
    public ICommand CompletePairCommand { get; }
    public ICommand CancelPairCommand { get; }
    public ICommand ResolveMacCommand { get; }
    public ICommand PowerOnCommand { get; }
    public ICommand PowerOffCommand { get; }

    public bool RequestPower(bool enabled)
    {
        if (IsDisposed || !CanEdit || !HasTargets || Targets.Count > 64)
        {
            return false;
        }
        Task<bool> power = SetPowerAsync(enabled);
        _operation = power;
        // While the task is still running this returns true; if it finished synchronously it
        // returns the result. For example, a rejected duplicate host comes back as a completed
        // false and gives false.
        return !power.IsCompletedSuccessfully || power.Result;
    }
    public Task<bool> SetPowerAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        if (IsDisposed || !CanEdit || !HasTargets || Targets.Count > 64)
        {
            return Task.FromResult(false);
        }
        // Blank hosts are skipped and the rest are compared case-insensitively, so "TV.local" and
        // "tv.local" together block the request.
        if (Targets.Where(row => !string.IsNullOrWhiteSpace(row.Host)).GroupBy(row => row.Host, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
        {
            Status = Text("Atv_DuplicateHost");
            return Task.FromResult(false);
        }
        Task<bool> operation = SetPowerCoreAsync(enabled, cancellationToken);
        _operation = operation;
        return operation;
    }

    private async Task<bool> SetPowerCoreAsync(bool enabled, CancellationToken cancellationToken)
    {
        // The busy flag is set before the first await, so CanEdit is already false when the caller
        // gets the task back.
        IsBusy = true;
        AndroidTvTarget[] rows = Targets.Where(row => !string.IsNullOrWhiteSpace(row.Host) || !string.IsNullOrWhiteSpace(row.MacAddress)).ToArray();
        // The service receives snapshots, and those same snapshots are compared afterwards to
        // detect rows edited during the call.
        AndroidTvDevice[] devices = rows.Select(row => row.Snapshot()).ToArray();
        AndroidTvPowerResult[] results = new AndroidTvPowerResult[rows.Length];
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        try
        {
            // At most four TVs are contacted at once. Each result goes into its own slot in the
            // array, so the workers need no locking.
            await Parallel.ForEachAsync(Enumerable.Range(0, rows.Length), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = linked.Token }, async (index, token) =>
            {
                // A cancellation is rethrown only when the token was actually cancelled. Any other
                // failure is logged and recorded as unreachable, so one failing TV does not stop
                // the others.
                try { results[index] = await _service.SetPowerAsync(devices[index], enabled, token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception) { DiagnosticsLogger.Error("AndroidTV", exception); results[index] = new AndroidTvPowerResult(false, "Atv_Unreachable"); }
            });
            if (IsDisposed) { return false; }
            // A row's status is written only if the row is still listed and its current snapshot
            // still equals the one that was sent.
            for (int index = 0; index < rows.Length; index++) { if (Targets.Contains(rows[index]) && rows[index].Snapshot() == devices[index]) { rows[index].Status = Text(results[index].StatusKey); } }
            int sent = results.Count(result => result.Sent);
            // The summary shows sent and total counts, for example 3 of 4. In that case the method
            // returns false, because it returns true only when every row was sent.
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture, Text("Atv_Summary"), sent, rows.Length);
            return sent == rows.Length;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { return false; }
        finally { if (!IsDisposed) { IsBusy = false; } }
    }

    /// <summary>
    /// Going through Track means the call is silently ignored while another operation runs.
    /// </summary>
    public Task PairAsync(AndroidTvTarget? row) => Track(() => PairCoreAsync(row));
    private async Task PairCoreAsync(AndroidTvTarget? row)
    {
        // The edit checks are repeated here because Track checks only disposal and busy, not
        // whether a session is open or whether the row is still listed.
        if (IsDisposed || !CanEdit || row is null || !Targets.Contains(row)) { return; }
        IsBusy = true;
        // This source is separate from the lifetime source so that CancelPairingForView can abort
        // only the pairing. Once the session opens, it stays alive for the completion step.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _pairingCancellation = cancellation;
        try
        {
            AndroidTvDevice device = row.Snapshot();
            IAndroidTvPairingSession pairing = await _service.BeginPairingAsync(device, cancellation.Token);
            // A session that finishes opening after a cancel or dispose is closed at once and
            // never recorded.
            if (IsDisposed || cancellation.IsCancellationRequested) { await pairing.DisposeAsync(); return; }
            _pairing = pairing;
            _pairingTarget = row;
            _pairingDevice = device;
            row.IsPairing = true;
            row.Status = Text("Atv_EnterCode");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("AndroidTV", exception);
            if (!IsDisposed) { row.Status = Text("Atv_PairFailed"); }
        }
        finally
        {
            // The cancellation source is kept only when a session was stored, because completion
            // or cancellation then owns it and disposes it.
            if (_pairing is null)
            {
                _pairingCancellation = null;
                cancellation.Dispose();
            }
            if (!IsDisposed)
            {
                IsBusy = false;
                Notify();
            }
        }
    }

    public Task CompletePairAsync() => Track(CompletePairCoreAsync);
    private async Task CompletePairCoreAsync()
    {
        // The session and row are copied to locals so the finally block can still close the
        // session after the fields are cleared.
        if (IsDisposed || IsBusy || _pairing is not { } pairing || _pairingTarget is not { } row) { return; }
        IsBusy = true;
        // The pairing token is used so that CancelPairingForView also aborts an in-progress
        // completion.
        CancellationToken token = _pairingCancellation?.Token ?? _lifetime.Token;
        try
        {
            // Any edit to the row since pairing began makes the session stale. The exception lands
            // in the general handler and shows the pairing-failed status.
            if (!Targets.Contains(row) || row.Snapshot() != _pairingDevice) { throw new InvalidOperationException("The pairing target changed."); }
            string? resolvedMac = null;
            // The MAC is looked up only when it is blank. A failed lookup is logged and pairing
            // carries on.
            if (string.IsNullOrWhiteSpace(row.MacAddress))
            {
                try { resolvedMac = await _service.ResolveMacAsync(row.Host, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception) { DiagnosticsLogger.Error("AndroidTV", exception); }
            }
            if (IsDisposed) { return; }
            string fingerprint = await pairing.CompleteAsync(row.PairingCode, token);
            // If disposal happened during completion, the new fingerprint is never stored. The
            // service is told to forget the row only when it had no fingerprint before pairing.
            if (IsDisposed)
            {
                if (string.IsNullOrEmpty(_pairingDevice?.ServerFingerprint))
                {
                    _service.Forget(row.Id);
                }
                return;
            }
            _updating = true;
            try
            {
                row.ServerFingerprint = fingerprint;
                if (resolvedMac is not null) { row.MacAddress = resolvedMac; }
            }
            finally { _updating = false; }
            bool saved = Save();
            // When the save fails, the fingerprint goes back to its value from before pairing. If
            // that value was empty, the service forgets the row.
            if (!saved)
            {
                _updating = true;
                try { row.ServerFingerprint = _pairingDevice?.ServerFingerprint ?? string.Empty; }
                finally { _updating = false; }
                if (string.IsNullOrEmpty(row.ServerFingerprint))
                {
                    _service.Forget(row.Id);
                }
            }
            row.Status = saved ? Text("Atv_Paired") : Text("Atv_SaveFailed");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("AndroidTV", exception);
            if (!IsDisposed) { row.Status = Text("Atv_PairFailed"); }
        }
        finally
        {
            // The pairing state is cleared on every path, including success, failure and
            // cancellation.
            _pairing = null;
            _pairingTarget = null;
            _pairingDevice = null;
            _pairingCancellation?.Dispose();
            _pairingCancellation = null;
            // If closing the session fails, that error replaces whatever status the row showed
            // before.
            try { await pairing.DisposeAsync(); }
            catch (Exception exception) { DiagnosticsLogger.Error("AndroidTV", exception); if (!IsDisposed) { row.Status = Text("Atv_PairFailed"); } }
            finally
            {
                if (!IsDisposed)
                {
                    row.IsPairing = false;
                    // The entered code is wiped whether pairing succeeded or not.
                    row.PairingCode = string.Empty;
                    IsBusy = false;
                    Notify();
                }
            }
        }
    }

    public Task CancelPairAsync() => Track(CancelPairCoreAsync);
    public void CancelPairingForView()
    {
        if (IsDisposed) { return; }
        // Cancelling first aborts a begin or completion that is still running. The cancel flow
        // itself starts only when nothing is running and a session is open.
        _pairingCancellation?.Cancel();
        if (!IsBusy && HasPairing) { _operation = CancelPairAsync(); }
    }
    private async Task CancelPairCoreAsync()
    {
        // The fields are cleared before the first await, so no other path can pick up the session
        // that is being closed.
        if (IsDisposed || IsBusy || _pairing is not { } pairing) { return; }
        IsBusy = true;
        _pairing = null;
        // Setting the status to null removes the row's pairing message.
        if (_pairingTarget is not null) { _pairingTarget.IsPairing = false; _pairingTarget.PairingCode = string.Empty; _pairingTarget.Status = null; }
        _pairingTarget = null;
        _pairingDevice = null;
        _pairingCancellation?.Cancel();
        _pairingCancellation?.Dispose();
        _pairingCancellation = null;
        try { await pairing.DisposeAsync(); }
        catch (Exception exception) { DiagnosticsLogger.Error("AndroidTV", exception); if (!IsDisposed) { Status = Text("Atv_PairFailed"); } }
        finally
        {
            if (!IsDisposed)
            {
                IsBusy = false;
                Notify();
            }
        }
    }

    public Task ResolveMacAsync(AndroidTvTarget? row) => Track(async () =>
    {
        if (IsDisposed || !CanEdit || row is null || !Targets.Contains(row)) { return; }
        IsBusy = true;
        try
        {
            // The host is captured so that the result can be thrown away if the host changes or
            // the row is removed during the lookup.
            string host = row.Host;
            string? resolved = await _service.ResolveMacAsync(host, _lifetime.Token);
            if (IsDisposed || row.Host != host || !Targets.Contains(row)) { return; }
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                _updating = true;
                try { row.MacAddress = resolved; }
                finally { _updating = false; }
                row.Status = Save() ? Text("Atv_MacFound") : Text("Atv_SaveFailed");
            }
            else
            {
                // An empty or whitespace lookup result counts as "wake unavailable".
                row.Status = Text("Atv_WakeUnavailable");
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("AndroidTV", exception);
            if (!IsDisposed) { row.Status = Text("Atv_WakeUnavailable"); }
        }
        finally { if (!IsDisposed) { IsBusy = false; } }
    });

    /// <summary>
    /// This is the single gate for operations. When disposed or busy, it returns a completed task
    /// without running the action.
    /// </summary>
    private Task Track(Func<Task> action)
    {
        if (IsDisposed || IsBusy)
        {
            return Task.CompletedTask;
        }
        Task operation = action();
        _operation = operation;
        return operation;
    }
    /// <summary>
    /// The list without the row is saved before the row leaves Targets. If the save fails, the
    /// previous list is restored and the row stays.
    /// </summary>
    private Task RemoveAsync(AndroidTvTarget? row) => Track(() =>
    {
        if (!CanEdit || row is null || !Targets.Contains(row)) { return Task.CompletedTask; }
        var previous = _settings.AndroidTvTargets;
        _settings.AndroidTvTargets = Targets.Where(target => !ReferenceEquals(target, row)).ToList();
        if (!_settings.SaveDurably().Succeeded)
        {
            _settings.AndroidTvTargets = previous;
            Status = Text("Atv_SaveFailed");
            return Task.CompletedTask;
        }
        // The updating flag stops OnCollectionChanged from saving a second time.
        _updating = true;
        try { Targets.Remove(row); }
        finally { _updating = false; }
        // Forget runs only after a successful removal, and a failure there is reported as a save
        // failure.
        try { _service.Forget(row.Id); }
        catch (Exception exception) { DiagnosticsLogger.Error("AndroidTV", exception); Status = Text("Atv_SaveFailed"); }
        return Task.CompletedTask;
    });
    /// <summary>
    /// Every handler is detached and then reattached for the current rows, so rows that were
    /// removed stop being observed.
    /// </summary>
    private void ObserveTargets()
    {
        foreach (var target in _observed) { target.PropertyChanged -= OnTargetChanged; }
        _observed.Clear();
        foreach (var target in Targets) { if (_observed.Add(target)) { target.PropertyChanged += OnTargetChanged; } }
    }
    /// <summary>
    /// Collection changes made by the user are saved immediately, while changes made with the
    /// updating flag set are not.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args) { ObserveTargets(); if (!_updating) { Save(); } Notify(); }
    private void OnTargetChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Transient pairing and status properties are ignored. Edits to other properties only
        // refresh command availability and are not saved here.
        if (args.PropertyName is "Status" or "PairingCode" or "IsPairing" or "IsPaired")
        {
            return;
        }
        if (!_updating) { Notify(); }
    }
    private bool Save()
    {
        // The stored list is replaced with a copy of the current rows.
        _settings.AndroidTvTargets = Targets.ToList();
        bool saved = _settings.SaveDurably().Succeeded;
        if (!saved) { Status = Text("Atv_SaveFailed"); }
        return saved;
    }
    /// <summary>
    /// Raises change events for the derived flags, re-queries every command, and then raises
    /// StateChanged.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(HasTargets));
        OnPropertyChanged(nameof(HasPairing));
        OnPropertyChanged(nameof(CanEdit));
        if (AddCommand is Command add) { add.RaiseCanExecuteChanged(); }
        foreach (ICommand command in new[] { RemoveCommand, PairCommand, ResolveMacCommand })
        {
            if (command is AsyncCommand<AndroidTvTarget?> async) { async.RaiseCanExecuteChanged(); }
        }
        foreach (ICommand command in new[] { CompletePairCommand, CancelPairCommand, PowerOnCommand, PowerOffCommand })
        {
            if (command is AsyncCommand async) { async.RaiseCanExecuteChanged(); }
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
    private static string Text(string key) => LocalizationManager.Instance.Get(key);
    public void Dispose()
    {
        // Only the first call gets past this check, so repeated disposal is harmless.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
        Targets.CollectionChanged -= OnCollectionChanged;
        foreach (var target in _observed) { target.PropertyChanged -= OnTargetChanged; }
        _observed.Clear();
        _lifetime.Cancel();
        // Closing the session is started but not awaited here; DisposeAsync awaits it through the
        // cleanup task.
        if (_pairing is { } pairing) { _cleanup = pairing.DisposeAsync().AsTask(); _pairing = null; }
    }
    /// <summary>
    /// Waits for the last operation and then the session cleanup, and disposes both cancellation
    /// sources last even if either await throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();
        try { await _operation.ConfigureAwait(false); }
        finally
        {
            try { await _cleanup.ConfigureAwait(false); }
            finally { _pairingCancellation?.Dispose(); _lifetime.Dispose(); }
        }
    }
}
