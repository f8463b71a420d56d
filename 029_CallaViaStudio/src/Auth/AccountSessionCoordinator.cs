/*
 * Tracks one signed-in account's idle time and session policy, and signs the user out locally and
 * on the server once the idle timeout runs out. Policy comes from IAccountSessionPolicyClient
 * through InitializeAsync, which runs again whenever the account raises StateChanged; each load is
 * tagged with an account generation so that a result arriving after a sign-out or account switch
 * is dropped. Keyboard and pointer input on attached windows, plus ReportActivity, restart the
 * idle clock. A one-second timer checks the remaining idle time, shows a single warning in the
 * last minute and then performs the logout. Shared fields are read and written under _stateLock.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Notifications;
namespace CallaVia.Studio.Auth;

public sealed class AccountSessionCoordinator : IDisposable
{
    /// <summary>
    /// With a 15-minute timeout, the warning appears once IdleRemaining drops to 60 seconds or
    /// less, that is, 14 minutes after the last activity.
    /// </summary>
    private static readonly TimeSpan WarningThreshold = TimeSpan.FromMinutes(1);
    private readonly ICallaViaAccountService _account;
    private readonly IAccountSessionPolicyClient _policyClient;
    private readonly INotificationService _notifications;
    private readonly TimeProvider _timeProvider;
    private readonly Timer _timer;
    private readonly HashSet<TopLevel> _attachedTopLevels = [];
    private readonly Lock _stateLock = new();
    private DateTimeOffset _lastActivityAt;
    private int? _idleTimeoutMinutes;
    /// <summary>
    /// Kept so SetIdleTimeoutAsync can send the product list from the last applied policy back with
    /// a new timeout.
    /// </summary>
    private string?[]? _idleLogoutProductIds;
    private DateTimeOffset? _sessionExpiresAt;
    private string? _accountIdentifier;
    private bool _policyApplied;
    private bool _warningShown;
    /// <summary>
    /// Set to 1 while a timer tick runs, so a slow evaluation makes later ticks return early
    /// instead of running alongside it.
    /// </summary>
    private int _tickInProgress;
    private int _disposed;
    private Task? _policyLoadTask;
    /// <summary>
    /// Generation the pending _policyLoadTask was started for; InitializeAsync reuses that task
    /// only when the generation still matches.
    /// </summary>
    private long _policyLoadGeneration;
    /// <summary>
    /// Fallback generation used only when neither SessionGeneration nor ActorGeneration supplies
    /// one; it is bumped on sign-out.
    /// </summary>
    private long _accountGeneration;

    public AccountSessionCoordinator(
        ICallaViaAccountService account,
        IAccountSessionPolicyClient policyClient,
        INotificationService notifications,
        TimeProvider? timeProvider = null)
    {
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _policyClient = policyClient ?? throw new ArgumentNullException(nameof(policyClient));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _lastActivityAt = _timeProvider.GetUtcNow();
        _account.StateChanged += OnAccountStateChanged;
        // First tick after one second and then every second until Dispose.
        _timer = new Timer(OnTimerTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public event Action? StateChanged;

    public int? IdleTimeoutMinutes { get { lock (_stateLock) return _idleTimeoutMinutes; } }
    public DateTimeOffset? SessionExpiresAt { get { lock (_stateLock) return _sessionExpiresAt; } }
    /// <summary>
    /// Reads the expiry under the lock and clamps past expiries to zero, so the value is null only
    /// when no expiry is known.
    /// </summary>
    public TimeSpan? SessionRemaining => SessionExpiresAt is { } expiresAt ? MaxZero(expiresAt - _timeProvider.GetUtcNow()) : null;
    public string? AccountIdentifier
    {
        get
        {
            lock (_stateLock)
            {
                return _accountIdentifier;
            }
        }
    }
    public TimeSpan? IdleRemaining
    {
        get
        {
            using var _ = _stateLock.EnterScope();
            // Remaining idle time is the timeout minus the time since the last activity, floored
            // at zero. With 10 minutes and 7m30s since activity this gives 2m30s; after 12 minutes
            // it gives zero.
            return _idleTimeoutMinutes is { } minutes
                ? MaxZero(TimeSpan.FromMinutes(minutes) - (_timeProvider.GetUtcNow() - _lastActivityAt))
                : null;
        }
    }

    public Task InitializeAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // A signed-out account has no policy, so any state from the previous account is cleared
        // instead of loaded.
        if (!_account.IsAuthenticated)
        {
            ClearPolicy();
            return Task.CompletedTask;
        }
        TaskCompletionSource completion;
        long generation;
        using (var _ = _stateLock.EnterScope())
        {
            generation = GetAccountGeneration();
            if (_policyLoadTask is { IsCompleted: false } existing && _policyLoadGeneration == generation)
            {
                // A load already running for the same generation is shared, and WaitAsync lets
                // this caller's token cancel only its own wait.
                return existing.WaitAsync(cancellationToken);
            }
            // Continuations run asynchronously so awaiting callers never resume inline on the
            // thread that completes the load.
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _policyLoadGeneration = generation;
            _policyLoadTask = completion.Task;
        }

        // Not awaited, because the load reports its outcome only through the completion source.
        _ = LoadPolicyAsync(completion, generation, cancellationToken);
        return completion.Task;
    }

    private async Task LoadPolicyAsync(
        TaskCompletionSource completion,
        long generation,
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // Failures and cancellation never reach the caller directly; they are copied onto the
            // completion task returned by InitializeAsync.
            var policy = await _policyClient.GetAsync(cancellationToken).ConfigureAwait(false);
            ApplyPolicy(policy, generation);
            completion.TrySetResult();
        }
        catch (OperationCanceledException ex)
        {
            completion.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }

    private long GetAccountGeneration()
    {
        var sessionGeneration = _account.SessionGeneration;
        // A nonzero SessionGeneration wins. Otherwise ActorGeneration is used when the account
        // implements the sync identity interface, and the local counter is used last.
        return sessionGeneration != 0
            ? sessionGeneration
            : (_account as CallaVia.Studio.Services.ProjectSync.IProjectSyncActorIdentityProvider)?.ActorGeneration ??
              Interlocked.Read(ref _accountGeneration);
    }

    public async Task SetIdleTimeoutAsync(int? minutes, CancellationToken cancellationToken = default)
    {
        string?[]? productIds;
        using (var _ = _stateLock.EnterScope())
        {
            productIds = _idleLogoutProductIds;
            // Local state changes first and the idle clock restarts, so the UI sees the new
            // timeout before the server call finishes or fails.
            _idleTimeoutMinutes = minutes;
            _policyApplied = true;
            _lastActivityAt = _timeProvider.GetUtcNow();
            _warningShown = false;
        }
        StateChanged?.Invoke();
        await _policyClient.SetIdleTimeoutAsync(minutes, productIds, cancellationToken).ConfigureAwait(false);
    }

    public void Attach(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        // A window that is already attached is skipped, which keeps its handlers from being
        // registered twice.
        if (!_attachedTopLevels.Add(topLevel))
        {
            return;
        }
        // Tunnel routing with handledEventsToo set to true counts input that a child control marks
        // as handled.
        topLevel.AddHandler(InputElement.PointerMovedEvent, OnPointerActivity, RoutingStrategies.Tunnel, true);
        topLevel.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, true);
        topLevel.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged, RoutingStrategies.Tunnel, true);
        topLevel.AddHandler(InputElement.KeyDownEvent, OnKeyActivity, RoutingStrategies.Tunnel, true);
    }

    public void Detach(TopLevel topLevel)
    {
        ArgumentNullException.ThrowIfNull(topLevel);
        if (!_attachedTopLevels.Remove(topLevel))
        {
            return;
        }
        topLevel.RemoveHandler(InputElement.PointerMovedEvent, OnPointerActivity);
        topLevel.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        topLevel.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged);
        topLevel.RemoveHandler(InputElement.KeyDownEvent, OnKeyActivity);
    }

    public void ReportActivity()
    {
        using var _ = _stateLock.EnterScope();
        _lastActivityAt = _timeProvider.GetUtcNow();
        _warningShown = false;
    }

    private void OnPointerActivity(object? sender, PointerEventArgs eventArgs) => ReportActivity();
    private void OnPointerPressed(object? sender, PointerPressedEventArgs eventArgs) => ReportActivity();
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs eventArgs) => ReportActivity();
    private void OnKeyActivity(object? sender, KeyEventArgs eventArgs) => ReportActivity();

    private async void OnTimerTick(object? state)
    {
        // Skips the tick after Dispose and when the previous tick is still running.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _tickInProgress, 1) != 0)
        {
            return;
        }
        try
        {
            await EvaluateIdleTimeoutAsync().ConfigureAwait(false);
            // Raised after each completed evaluation, so subscribers see refreshed remaining times
            // about once per second.
            StateChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // Any failure, including the remote logout, is logged here; an unhandled exception
            // would escape this async void method.
            DiagnosticsLogger.Error("Auth", ex);
        }
        finally
        {
            Volatile.Write(ref _tickInProgress, 0);
        }
    }

    internal async Task EvaluateIdleTimeoutAsync()
    {
        // The generation is read before anything is awaited and passed to the local reset, tying
        // the logout to the session that was evaluated.
        var generation = _account.SessionGeneration;
        if (!_account.IsAuthenticated)
        {
            return;
        }

        var idle = IdleRemaining;
        if (!idle.HasValue)
        {
            return;
        }
        if (idle.Value > TimeSpan.Zero)
        {
            bool showWarning;
            using (var _ = _stateLock.EnterScope())
            {
                // The check and the set happen under one lock, so the warning appears once per
                // idle period until ReportActivity clears the flag.
                showWarning = !_warningShown && idle.Value <= WarningThreshold;
                if (showWarning)
                {
                    _warningShown = true;
                }
            }
            if (showWarning)
            {
                _notifications.ShowWarningAction(
                    LocalizationManager.Instance.Get("Account_IdleTimeoutWarningTitle"),
                    LocalizationManager.Instance.Get("Account_IdleTimeoutWarningMessage"),
                    ReportActivity);
            }
            return;
        }

        Func<CancellationToken, Task>? remoteLogout = null;
        try
        {
            // Prepared before the local reset, while the session still exists. A failure here is
            // logged, and the local sign-out still goes ahead without the server call.
            remoteLogout = _policyClient.PrepareIdleLogout();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Auth", ex);
        }
        // When the reset reports false, neither the notice nor the server logout happens.
        if (!await _account.TryResetLocalSessionAsync(generation).ConfigureAwait(false))
        {
            return;
        }
        if (!_account.IsAuthenticated)
        {
            _notifications.ShowInfo(
                LocalizationManager.Instance.Get("Account_IdleTimeoutLogoutTitle"),
                LocalizationManager.Instance.Get("Account_IdleTimeoutLogoutMessage"));
        }
        if (remoteLogout is not null)
        {
            // Uses CancellationToken.None so that no caller can stop the server-side logout after
            // the local session has already ended.
            await remoteLogout(CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async void OnAccountStateChanged()
    {
        if (!_account.IsAuthenticated)
        {
            // Invalidates any policy load still running for the signed-out account in the cases
            // where the fallback counter is the generation.
            Interlocked.Increment(ref _accountGeneration);
        }
        try
        {
            await InitializeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Auth", ex);
        }
    }

    private void ApplyPolicy(AccountSessionPolicy policy, long generation)
    {
        using (var _ = _stateLock.EnterScope())
        {
            // Drops results from an older generation, from a signed-out account, or arriving after
            // Dispose.
            if (generation != GetAccountGeneration() ||
                !_account.IsAuthenticated ||
                Volatile.Read(ref _disposed) != 0)
            {
                return;
            }
            // True on the first application and whenever the timeout or the account identifier
            // changes; in those cases the idle clock and warning flag are reset.
            var identifierChanged = !_policyApplied ||
                _idleTimeoutMinutes != policy.IdleTimeoutMinutes ||
                !string.Equals(_accountIdentifier, policy.AccountIdentifier, StringComparison.Ordinal);
            _idleTimeoutMinutes = policy.IdleTimeoutMinutes;
            _idleLogoutProductIds = policy.IdleLogoutProductIds;
            _sessionExpiresAt = policy.SessionExpiresAt;
            _accountIdentifier = policy.AccountIdentifier;
            _policyApplied = true;
            if (identifierChanged)
            {
                _lastActivityAt = _timeProvider.GetUtcNow();
                _warningShown = false;
            }
        }
        // Raised outside the lock so handlers can read the public properties without blocking on
        // it.
        StateChanged?.Invoke();
    }

    private void ClearPolicy(long? generation = null)
    {
        using (var _ = _stateLock.EnterScope())
        {
            if (generation is { } requestedGeneration)
            {
                // With a generation given, the clear happens only for the current generation of an
                // authenticated, undisposed coordinator; without one it always clears.
                if (requestedGeneration != GetAccountGeneration() ||
                    !_account.IsAuthenticated ||
                    Volatile.Read(ref _disposed) != 0)
                {
                    return;
                }
            }

            _idleTimeoutMinutes = null;
            _idleLogoutProductIds = null;
            _sessionExpiresAt = null;
            _accountIdentifier = null;
            _policyApplied = false;
            _warningShown = false;
        }
        StateChanged?.Invoke();
    }

    private static TimeSpan MaxZero(TimeSpan value) => value < TimeSpan.Zero ? TimeSpan.Zero : value;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _timer.Dispose();
        _account.StateChanged -= OnAccountStateChanged;
        // Iterates a copy because Detach removes each window from the set.
        foreach (var topLevel in new List<TopLevel>(_attachedTopLevels))
        {
            Detach(topLevel);
        }
        GC.SuppressFinalize(this);
    }
}
