/*
 * Keeps an editable list of wake-on-LAN targets in step with app settings, and drives packet
 * sending and MAC resolution through the injected service. Every edit to a target or to the list,
 * other than status text, saves the whole list and recomputes command availability. Edits the view
 * model makes itself while applying results are batched so that one save follows. Send and resolve
 * refuse to start while IsBusy is set, store their running task in _operation so DisposeAsync can
 * await it, and drop results for rows that were removed or edited while the service call ran.
 * Dispose stops events and cancels the lifetime token but leaves properties readable.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.WakeOnLan;

using RelayCommand = CallaVia.Studio.Domain.Presentation.RelayCommand;

namespace CallaVia.Studio.ViewModels;

public sealed class WakeOnLanSettingsViewModel : BaseViewModel, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Save overwrites this object's WakeOnLanTargets with a snapshot of Targets and then persists
    /// it.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly IWakeOnLanService _service;
    /// <summary>
    /// Dispose cancels this token so in-flight service calls stop; sending links it with the
    /// caller's token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// These are the targets currently subscribed to OnTargetChanged; the set keeps a target that
    /// appears twice in the list from being subscribed twice.
    /// </summary>
    private readonly HashSet<WakeOnLanTarget> _observed = [];
    private bool _isBusy;
    private bool _lastSaveSucceeded = true;
    private string? _status;
    /// <summary>
    /// Holds the latest send or resolve task, which DisposeAsync awaits.
    /// </summary>
    private Task _operation = Task.CompletedTask;
    /// <summary>
    /// Holds 0 or 1, flipped by Interlocked.Exchange so that the body of Dispose runs once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// These are the last values NotifyState announced, compared to skip redundant notifications.
    /// </summary>
    private bool _publishedHasTargets;
    private bool _publishedBusy;
    private int _publishedCount;
    /// <summary>
    /// While this is true, target edits only set _resolvedTargetsChanged instead of saving once per
    /// property.
    /// </summary>
    private bool _updatingResolvedTargets;
    private bool _resolvedTargetsChanged;
    private bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public ObservableCollection<WakeOnLanTarget> Targets { get; }

    /// <summary>
    /// A row counts only if it has an IP or a MAC; blank rows do not enable sending and are left
    /// out of requests.
    /// </summary>
    public bool HasTargets => Targets.Any(target =>
        !string.IsNullOrWhiteSpace(target.IpAddress) || !string.IsNullOrWhiteSpace(target.MacAddress));

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // A busy change alters every command's CanExecute, so NotifyState re-raises them.
            if (SetProperty(ref _isBusy, value)) NotifyState();
        }
    }

    public string? Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand ResolveCommand { get; }
    public ICommand SendCommand { get; }
    public event EventHandler? StateChanged;

    public WakeOnLanSettingsViewModel(AppSettings settings, IWakeOnLanService service)
    {
        _settings = settings;
        _service = service;
        // Null entries from settings are dropped, and the next save writes the list without them.
        Targets = new(settings.WakeOnLanTargets.Where(target => target is not null));
        // A target may only be sent from a MAC it resolved for its exact IP.
        foreach (WakeOnLanTarget target in Targets)
            if (target.ResolvedForIp is not null && target.ResolvedForIp != target.IpAddress)
                target.MacAddress = string.Empty;
        foreach (WakeOnLanTarget target in Targets)
            if (_observed.Add(target)) target.PropertyChanged += OnTargetChanged;
        Targets.CollectionChanged += OnTargetsChanged;
        // Adding stops at 64 rows, the same limit that SendAsync enforces.
        AddCommand = new Command(() => Targets.Add(new WakeOnLanTarget()),
            () => !IsBusy && Targets.Count < 64);
        RemoveCommand = new Command<WakeOnLanTarget>(target => { if (target is not null) Targets.Remove(target); },
            target => !IsBusy && target is not null);
        ResolveCommand = new AsyncCommand<WakeOnLanTarget>(ResolveAsync,
            target => !IsBusy && target is not null);
        SendCommand = new AsyncCommand(async () => await SendAsync(), () => !IsBusy && HasTargets);
        // Seeding the published snapshot here means the first NotifyState reports only real
        // changes.
        _publishedHasTargets = HasTargets;
        _publishedCount = Targets.Count;
    }

    public Task<bool> SendAsync(CancellationToken cancellationToken = default)
    {
        // Returns false with no side effects when disposed, when busy, or when no row has an IP or
        // a MAC.
        if (IsDisposed || IsBusy || !HasTargets) return Task.FromResult(false);
        // Do not silently truncate durable settings or service inputs.
        if (Targets.Count > 64)
        {
            Status = Text("Wol_Limit");
            return Task.FromResult(false);
        }
        // The task is stored before it is returned, so DisposeAsync waits for it even if the
        // caller does not.
        Task<bool> operation = SendCoreAsync(cancellationToken);
        _operation = operation;
        return operation;
    }
    /// <summary>
    /// Reports only whether a send started, not whether it succeeded.
    /// </summary>
    public bool RequestSend()
    {
        if (IsDisposed || IsBusy || !HasTargets || Targets.Count > 64) return false;
        _operation = SendAsync();
        return true;
    }

    private async Task<bool> SendCoreAsync(CancellationToken cancellationToken)
    {
        // IsBusy is set before the first await, so a call made before the service replies is
        // refused.
        IsBusy = true;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        // rows and requests are parallel arrays, and results are read back at the same index as
        // both.
        var rows = Targets.Where(target =>
            !string.IsNullOrWhiteSpace(target.IpAddress) || !string.IsNullOrWhiteSpace(target.MacAddress)).ToArray();
        var requests = rows.Select(target => new WakeOnLanRequest(target.IpAddress, target.MacAddress)).ToArray();
        try
        {
            var results = await _service.SendAsync(requests, linked.Token);
            // Dispose can win between the last await point and this continuation.
            if (IsDisposed) return false;
            _updatingResolvedTargets = true;
            try
            {
                for (int index = 0; index < results.Count; index++)
                {
                    var result = results[index];
                    // Rows removed from the list during the send are skipped.
                    if (!Targets.Contains(rows[index])) continue;
                    // Skip rows whose IP or MAC was edited while packet I/O was running.
                    if (rows[index].IpAddress != requests[index].IpAddress
                        || rows[index].MacAddress != requests[index].MacAddress) continue;
                    // A MAC learned by the service fills only a blank MAC field and is tagged with
                    // its IP, which the constructor's check relies on.
                    if (result.MacAddress is not null && string.IsNullOrWhiteSpace(rows[index].MacAddress))
                    {
                        rows[index].MacAddress = result.MacAddress;
                        rows[index].ResolvedForIp = rows[index].IpAddress;
                    }
                    // When present, Error is itself used as the localization key.
                    rows[index].Status = Text(result.Sent ? "Wol_PacketSent" : result.Error ?? "Wol_SendFailed");
                }
            }
            finally
            {
                _updatingResolvedTargets = false;
                // Per-property saves were suppressed above, so one save and one notification cover
                // all the rows that changed.
                if (_resolvedTargetsChanged)
                {
                    _resolvedTargetsChanged = false;
                    Save();
                    NotifyState();
                }
            }
            // For example, 3 rows with 2 sent puts 2 and 3 into the summary and returns false;
            // true needs every row sent.
            int successful = results.Count(result => result.Sent);
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Text("Wol_Summary"), successful, rows.Length);
            // The summary overwrites any failure text that Save set, so a failed save is appended
            // here.
            if (!_lastSaveSucceeded) Status += " " + Text("Wol_SaveFailed");
            return successful == rows.Length;
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("WakeOnLan", exception);
            // Only UI writes are omitted after Dispose.
            if (!IsDisposed) Status = Text("Wol_SendFailed");
            return false;
        }
        finally { if (!IsDisposed) IsBusy = false; }
    }

    public async Task ResolveAsync(WakeOnLanTarget? target)
    {
        // A target no longer in the list is ignored, which keeps a removed row from being resolved
        // and saved.
        if (IsDisposed || IsBusy || target is null || !Targets.Contains(target)) return;
        Task operation = ResolveCoreAsync(target);
        _operation = operation;
        await operation;
    }

    private async Task ResolveCoreAsync(WakeOnLanTarget target)
    {
        IsBusy = true;
        try
        {
            string ip = target.IpAddress;
            string? previousMac = target.MacAddress;
            // An invalid IP is reported on the row without calling the service; the finally block
            // still clears IsBusy.
            if (!WakeOnLanService.TryParseIp(ip, out _))
            {
                target.Status = Text("Wol_InvalidIp");
                return;
            }

            // Only the lifetime token is passed, so resolution stops on dispose but cannot be
            // cancelled by the caller.
            string? mac = await _service.ResolveAsync(ip, _lifetime.Token);
            // A late ARP result must neither mutate UI state nor persist settings after shutdown.
            if (IsDisposed || target.IpAddress != ip || target.MacAddress != previousMac || !Targets.Contains(target)) return;
            // A result that fails to parse counts as not found; a parsed one is stored in
            // WakeOnLanPacket's format.
            if (WakeOnLanPacket.TryParseMac(mac, out var physical))
            {
                _updatingResolvedTargets = true;
                try
                {
                    target.MacAddress = WakeOnLanPacket.Format(physical);
                    target.ResolvedForIp = ip;
                }
                finally
                {
                    _updatingResolvedTargets = false;
                    // The flag is cleared because the explicit Save below already covers these
                    // edits.
                    _resolvedTargetsChanged = false;
                }
                Save();
            }
            else mac = null;
            // For example, a parsed MAC with a successful save shows Wol_MacSaved, and with a
            // failed save shows Wol_SaveFailed.
            target.Status = Text(mac is null ? "Wol_MacNotFound" : _lastSaveSucceeded ? "Wol_MacSaved" : "Wol_SaveFailed");
        }
        catch (OperationCanceledException) when (IsDisposed) { }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("WakeOnLan", exception);
            if (!IsDisposed) target.Status = Text("Wol_MacNotFound");
        }
        finally { if (!IsDisposed) IsBusy = false; }
    }

    private void OnTargetChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Edits to Status trigger neither a save nor a notification.
        if (args.PropertyName == nameof(WakeOnLanTarget.Status)) return;
        if (_updatingResolvedTargets) { _resolvedTargetsChanged = true; return; }
        Save(); NotifyState();
    }

    private void OnTargetsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Subscriptions are rebuilt from scratch on every collection change, which covers add,
        // remove, replace and reset alike.
        foreach (var target in _observed) target.PropertyChanged -= OnTargetChanged;
        _observed.Clear();
        foreach (var target in Targets)
            if (_observed.Add(target)) target.PropertyChanged += OnTargetChanged;
        Save(); NotifyState();
    }

    private void Save()
    {
        // ToList hands settings a new list, separate from the live collection.
        _settings.WakeOnLanTargets = Targets.ToList();
        _lastSaveSucceeded = _settings.SaveDurably().Succeeded;
        // A successful save clears Status, including any earlier failure message.
        Status = _lastSaveSucceeded ? null : Text("Wol_SaveFailed");
    }

    private void NotifyState()
    {
        bool hasTargets = HasTargets;
        bool publicChanged = hasTargets != _publishedHasTargets || IsBusy != _publishedBusy;
        // Command states are re-raised when HasTargets, IsBusy or the count changes; the count
        // matters because of the 64-row add limit.
        if (!publicChanged && Targets.Count == _publishedCount) return;
        if (hasTargets != _publishedHasTargets) OnPropertyChanged(nameof(HasTargets));
        _publishedHasTargets = hasTargets;
        _publishedBusy = IsBusy;
        _publishedCount = Targets.Count;
        ((Command)AddCommand).RaiseCanExecuteChanged();
        ((Command<WakeOnLanTarget>)RemoveCommand).RaiseCanExecuteChanged();
        ((AsyncCommand<WakeOnLanTarget>)ResolveCommand).RaiseCanExecuteChanged();
        ((AsyncCommand)SendCommand).RaiseCanExecuteChanged();
        // StateChanged fires only when HasTargets or IsBusy changes, never for a count change
        // alone.
        if (publicChanged) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string Text(string key) => LocalizationManager.Instance.Get(key);

    public void Dispose()
    {
        // Only the first caller goes on; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Keep properties readable after Dispose; only stop external side effects
        // and event publication.
        Targets.CollectionChanged -= OnTargetsChanged;
        foreach (var target in _observed) target.PropertyChanged -= OnTargetChanged;
        _observed.Clear();
        // Cancelling before disposing lets pending service calls observe the cancellation.
        _lifetime.Cancel(); _lifetime.Dispose();
    }
    public async ValueTask DisposeAsync()
    {
        Dispose();
        // Waits for the last send or resolve to finish; their post-dispose paths skip UI writes.
        await _operation.ConfigureAwait(false);
    }
}
