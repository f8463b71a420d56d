/*
 * Backs the account settings view by combining an account service, which owns sign-in state, with
 * a session coordinator, which owns expiry, account identifier and idle-timeout data. Sign-in,
 * sign-out and idle-timeout saving run as async commands that share one busy flag, so none of them
 * can start while another is running. Both services raise StateChanged events, and the handlers
 * post to the Avalonia UI thread before any bound property is refreshed. InitializeAsync comes
 * first: it tries a silent sign-in and loads the session. After that, the selected idle timeout
 * follows the coordinator's stored value, but a selection the user has not saved is only replaced
 * when that stored value changes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using CallaVia.Studio.Auth;
using AsyncCommand = CallaVia.Studio.Commands.AsyncCommand;
using DiagnosticsLogger = CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger;
using DispatcherUiThread = Avalonia.Threading.Dispatcher;
using LocalizationManager = CallaVia.Studio.Localization.LocalizationManager;
using Task = System.Threading.Tasks.Task;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Account and session settings: sign-in, sign-out, session expiration and idle timeout.
/// </summary>
public sealed class AccountSettingsViewModel : BaseViewModel
{
    private readonly ICallaViaAccountService _account;
    private readonly AccountSessionCoordinator _session;
    private bool _isBusy;
    /// <summary>
    /// Integer rather than bool so Interlocked.Exchange can set it atomically; 1 means
    /// initialization has started or finished.
    /// </summary>
    private int _initialized;
    private IdleTimeoutOption _selectedIdleTimeout;
    /// <summary>
    /// Last idle timeout copied from the session. Null is a real value meaning off, so
    /// _idleTimeoutSynchronized records separately whether any copy has happened yet.
    /// </summary>
    private int? _synchronizedIdleTimeoutMinutes;
    private bool _idleTimeoutSynchronized;
    private string _errorMessage = string.Empty;
    private string _idleTimeoutMessage = string.Empty;

    public AccountSettingsViewModel(ICallaViaAccountService account, AccountSessionCoordinator session)
    {
        _account = account ?? throw new System.ArgumentNullException(nameof(account));
        _session = session ?? throw new System.ArgumentNullException(nameof(session));
        _account.StateChanged += OnAccountStateChanged;
        _session.StateChanged += OnSessionStateChanged;
        // Sign-in and sign-out are gated only by the busy flag. Saving the idle timeout also needs
        // a signed-in account, which is why RaiseState requeries that command when authentication
        // changes.
        SignInCommand = new AsyncCommand(SignInAsync, () => !IsBusy);
        SignOutCommand = new AsyncCommand(SignOutAsync, () => !IsBusy);
        SaveIdleTimeoutCommand = new AsyncCommand(SaveIdleTimeoutAsync, () => IsAuthenticated && !IsBusy);
        IdleTimeoutOptions = BuildIdleTimeoutOptions();
        // Index 0 is the Off option with null minutes, so the view starts with no idle timeout
        // until the session value is synchronized.
        _selectedIdleTimeout = IdleTimeoutOptions[0];
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;
    }

    public ICommand SignInCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand SaveIdleTimeoutCommand { get; }
    public IReadOnlyList<IdleTimeoutOption> IdleTimeoutOptions { get; private set; }
    public bool IsAuthenticated => _account.IsAuthenticated;
    public bool IsNotAuthenticated => !_account.IsAuthenticated;
    public string SessionExpirationText => FormatSessionExpiration();
    public string AccountIdentifierText => _session.AccountIdentifier ?? LocalizationManager.Instance.Get("Account_IdentifierUnknown");
    /// <summary>
    /// Built on every read, so both the remaining time and the culture-specific format string stay
    /// current; it shows a dash when no idle timer is running.
    /// </summary>
    public string IdleRemainingText => string.Format(LocalizationManager.Instance.Get("Account_IdleTimeoutRemaining"), FormatRemaining(_session.IdleRemaining));
    public bool HasIdleRemaining => _session.IdleRemaining is not null;
    public IdleTimeoutOption SelectedIdleTimeout
    {
        get => _selectedIdleTimeout;
        set => SetProperty(ref _selectedIdleTimeout, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Commands are requeried only when the flag actually changes, because all three
            // CanExecute predicates read IsBusy.
            if (!SetProperty(ref _isBusy, value)) return;
            ((AsyncCommand)SignInCommand).RaiseCanExecuteChanged();
            ((AsyncCommand)SignOutCommand).RaiseCanExecuteChanged();
            ((AsyncCommand)SaveIdleTimeoutCommand).RaiseCanExecuteChanged();
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasIdleTimeoutMessage => !string.IsNullOrEmpty(IdleTimeoutMessage);
    public string IdleTimeoutMessage
    {
        get => _idleTimeoutMessage;
        private set
        {
            if (SetProperty(ref _idleTimeoutMessage, value))
                OnPropertyChanged(nameof(HasIdleTimeoutMessage));
        }
    }

    /// <summary>Runs the silent sign-in once; a failed attempt can be retried by a later call.</summary>
    public async Task InitializeAsync()
    {
        // Atomically claims the one-time run. A second caller, even a concurrent one, returns at
        // once without waiting for the first to finish.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        try
        {
            await _account.EnsureSignedInAsync(interactive: false);
            if (_account.IsAuthenticated)
            {
                // Session data is loaded only for an authenticated account; otherwise the options
                // keep their default Off selection.
                await _session.InitializeAsync();
                SyncSelectedIdleTimeout(_session.IdleTimeoutMinutes);
            }
            RaiseState();
        }
        catch
        {
            // Releases the claim so a later call can retry, then rethrows so the caller still sees
            // the failure.
            Interlocked.Exchange(ref _initialized, 0);
            throw;
        }
    }

    private async Task SignInAsync()
    {
        // IsBusy goes true before any await so the buttons disable at once. The finally block
        // clears it and calls RaiseState, which refreshes HasError and the authentication flags,
        // since the ErrorMessage setter does not raise HasError itself.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // A false result and an exception both end in the same localized failure text; only
            // the exception is logged.
            if (!await _account.SignInAsync())
                ErrorMessage = LocalizationManager.Instance.Get("Account_SignInFailed");
        }
        catch (System.Exception ex)
        {
            DiagnosticsLogger.Error("Auth", ex);
            ErrorMessage = LocalizationManager.Instance.Get("Account_SignInFailed");
        }
        finally { IsBusy = false; RaiseState(); }
    }

    private async Task SignOutAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        try { await _account.SignOutAsync(); }
        catch (System.Exception ex)
        {
            DiagnosticsLogger.Error("Auth", ex);
            ErrorMessage = LocalizationManager.Instance.Get("Account_SignOutFailed");
        }
        finally { IsBusy = false; RaiseState(); }
    }

    private void OnAccountStateChanged() => DispatcherUiThread.UIThread.Post(RaiseState);
    /// <summary>
    /// The selection is resynced only when nothing has been synchronized yet or the session's
    /// stored minutes differ from the last synced value. An unsaved choice in the list therefore
    /// survives session events that leave the stored value unchanged.
    /// </summary>
    private void OnSessionStateChanged() => DispatcherUiThread.UIThread.Post(() =>
    {
        var minutes = _session.IdleTimeoutMinutes;
        if (!_idleTimeoutSynchronized || minutes != _synchronizedIdleTimeoutMinutes)
            SyncSelectedIdleTimeout(minutes);
        RaiseSessionState();
    });
    private void OnCultureChanged()
    {
        // A null selection yields null minutes, which matches the Off option in the rebuilt list.
        var selectedMinutes = SelectedIdleTimeout?.Minutes;
        // The labels are localized, so the list is rebuilt in the new culture. The selection is
        // mapped by minutes to the new instance, because records with different labels are not
        // equal.
        IdleTimeoutOptions = BuildIdleTimeoutOptions();
        _selectedIdleTimeout = System.Linq.Enumerable.First(IdleTimeoutOptions, option => option.Minutes == selectedMinutes);
        OnPropertyChanged(nameof(IdleTimeoutOptions));
        OnPropertyChanged(nameof(SelectedIdleTimeout));
        RaiseSessionState();
    }

    private static IReadOnlyList<IdleTimeoutOption> BuildIdleTimeoutOptions() =>
    [
        new IdleTimeoutOption(null, LocalizationManager.Instance.Get("Account_IdleTimeoutOff")),
        new IdleTimeoutOption(2, LocalizationManager.Instance.Get("Account_IdleTimeout2")),
        new IdleTimeoutOption(5, LocalizationManager.Instance.Get("Account_IdleTimeout5")),
        new IdleTimeoutOption(15, LocalizationManager.Instance.Get("Account_IdleTimeout15")),
        new IdleTimeoutOption(30, LocalizationManager.Instance.Get("Account_IdleTimeout30")),
        new IdleTimeoutOption(60, LocalizationManager.Instance.Get("Account_IdleTimeout60")),
        new IdleTimeoutOption(120, LocalizationManager.Instance.Get("Account_IdleTimeout120")),
        new IdleTimeoutOption(480, LocalizationManager.Instance.Get("Account_IdleTimeout480")),
        new IdleTimeoutOption(1440, LocalizationManager.Instance.Get("Account_IdleTimeout1440"))
    ];

    private async Task SaveIdleTimeoutAsync()
    {
        // Captured before the await so a failure can be checked against the session that was
        // current when the request was sent. For example, generation 4 at the start and 5 after a
        // sign-out and sign-in suppresses the message.
        var generation = _account.SessionGeneration;
        IsBusy = true;
        IdleTimeoutMessage = string.Empty;
        try
        {
            // A null Minutes from the Off option is passed through unchanged.
            await _session.SetIdleTimeoutAsync(SelectedIdleTimeout?.Minutes);
        }
        catch (System.Exception ex)
        {
            DiagnosticsLogger.Error("Auth", ex);
            // Only report the local-apply disclosure when this request's
            // generation is still current.
            if (IsAuthenticated && _account.SessionGeneration == generation)
                IdleTimeoutMessage = LocalizationManager.Instance.Get("Account_IdleTimeoutAppliedLocally");
        }
        finally { IsBusy = false; RaiseState(); }
    }

    private void SyncSelectedIdleTimeout(int? minutes)
    {
        // The value is recorded even when no option matches, such as 45. In that case the
        // selection stays as it was, and later events carrying 45 do not retry.
        _synchronizedIdleTimeoutMinutes = minutes;
        _idleTimeoutSynchronized = true;
        foreach (var option in IdleTimeoutOptions)
        {
            if (option.Minutes != minutes) continue;
            SelectedIdleTimeout = option;
            return;
        }
    }

    private string FormatSessionExpiration()
    {
        // Null means no known expiry. Otherwise the expiry is shown in local time, with the
        // remaining span formatted by FormatRemaining.
        var expiresAt = _session.SessionExpiresAt;
        if (expiresAt is null)
            return LocalizationManager.Instance.Get("Account_SessionExpirationUnknown");

        return string.Format(
            LocalizationManager.Instance.Get("Account_SessionExpirationFormat"),
            expiresAt.Value.ToLocalTime(),
            FormatRemaining(_session.SessionRemaining));
    }

    /// <summary>
    /// Picks the coarsest unit that fits. 1 day 3 h 20 min gives 1 and 3; 2 h 5 min gives 2 and 5;
    /// anything under an hour gives minutes and seconds. Negative spans fall through to the last
    /// branch, where both parts are clamped, so an expired -0:00:30 shows 0 and 0.
    /// </summary>
    private static string FormatRemaining(System.TimeSpan? remaining)
    {
        if (remaining is null) return "—";
        var value = remaining.Value;
        if (value.TotalDays >= 1)
            return string.Format(LocalizationManager.Instance.Get("Account_RemainingDays"), (int)value.TotalDays, value.Hours);
        if (value.TotalHours >= 1)
            return string.Format(LocalizationManager.Instance.Get("Account_RemainingHours"), (int)value.TotalHours, value.Minutes);
        return string.Format(LocalizationManager.Instance.Get("Account_RemainingMinutes"), System.Math.Max(0, value.Minutes), System.Math.Max(0, value.Seconds));
    }

    /// <summary>
    /// Every session-derived property is computed on read, so each one must be re-announced by name
    /// after any session or culture change.
    /// </summary>
    private void RaiseSessionState()
    {
        OnPropertyChanged("HasSessionExpiration");
        OnPropertyChanged("HasIdleTimeout");
        OnPropertyChanged(nameof(SessionExpirationText));
        OnPropertyChanged(nameof(AccountIdentifierText));
        OnPropertyChanged(nameof(HasIdleRemaining));
        OnPropertyChanged(nameof(IdleRemainingText));
    }

    private void RaiseState()
    {
        // A signed-out view should not keep showing the result of an earlier idle-timeout save.
        if (!IsAuthenticated) IdleTimeoutMessage = string.Empty;
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(IsNotAuthenticated));
        OnPropertyChanged(nameof(HasError));
        ((AsyncCommand)SaveIdleTimeoutCommand).RaiseCanExecuteChanged();
        RaiseSessionState();
    }
}

/// <summary>
/// Minutes is null for the Off choice. Record equality also compares Label, which is why culture
/// changes reselect by minutes.
/// </summary>
public sealed record IdleTimeoutOption(int? Minutes, string Label);
