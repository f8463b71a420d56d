/*
 * Shows the current license lease's status, identifier, expiration and this device's fingerprint
 * to the settings screen, and runs refresh and deactivation through LicenseManager. Refresh tries
 * an account-based license synchronization after a silent sign-in, and otherwise falls back to the
 * manager's own revalidation. CanRefresh combines the busy flag with two timestamp slots that are
 * pruned against a one-minute cooldown under refreshSync. Deactivation ends the account session
 * once the lease is gone. Culture changes re-raise the localized properties.
 */
using CallaVia.Studio.Localization;
using Avalonia.Threading;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Licensing;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>Offline license status state for application settings.</summary>
public sealed class LicenseSettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Length of the window that a stored refresh timestamp keeps blocking CanRefresh.
    /// </summary>
    private static readonly TimeSpan RefreshCooldown = TimeSpan.FromMinutes(1);
    private readonly LicenseManager manager;
    private readonly ICallaViaAccountService account;
    private readonly IAccessTokenProvider tokenProvider;
    private readonly TimeProvider timeProvider;
    private readonly object refreshSync = new();
    /// <summary>
    /// Two time-ordered slots read through timeProvider.GetElapsedTime; a non-null second slot
    /// means CanRefresh is false.
    /// </summary>
    private long? firstRefreshTimestamp;
    private long? secondRefreshTimestamp;
    private string status = "Лицензия не загружена";
    private string statusKey = "License_Status_NotLoaded";
    private string licenseId = "—";
    private string expiration = "—";
    private string fingerprint;
    private bool isBusy;

    /// <summary>Creates settings state from the startup license and device-local account session.</summary>
    /// <param name="manager">License lifecycle owner.</param>
    /// <param name="fingerprintProvider">Stable device discriminator provider.</param>
    /// <param name="account">Account service.</param>
    /// <param name="tokenProvider">Account credential provider.</param>
    public LicenseSettingsViewModel(
        LicenseManager manager,
        MachineFingerprintProvider fingerprintProvider,
        ICallaViaAccountService account,
        IAccessTokenProvider tokenProvider) : this(manager, fingerprintProvider, account, tokenProvider, TimeProvider.System)
    {
    }

    /// <summary>
    /// Accepts a TimeProvider so the cooldown clock can be substituted; the public constructor
    /// passes TimeProvider.System.
    /// </summary>
    internal LicenseSettingsViewModel(
        LicenseManager manager,
        MachineFingerprintProvider fingerprintProvider,
        ICallaViaAccountService account,
        IAccessTokenProvider tokenProvider,
        TimeProvider timeProvider)
    {
        this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        this.tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        ArgumentNullException.ThrowIfNull(fingerprintProvider);
        // The fingerprint is read once here and is not recomputed later.
        fingerprint = fingerprintProvider.GetCurrent().Hex;
        UpdateFromCurrentLease();
        // Culture switches re-raise Status and Expiration so their getters resolve text for the
        // new culture.
        LocalizationManager.Instance.CultureChanged += RefreshLocalizedText;
    }

    /// <summary>Gets license validity text.</summary>
    public string Status
    {
        // The key is kept separately from the fallback text, so the displayed string is resolved
        // at read time and follows culture changes.
        get => LicenseStatusText.Text(statusKey, status);
        private set => SetProperty(ref status, value);
    }

    /// <summary>Gets the license identifier hexadecimal value.</summary>
    public string LicenseId
    {
        get => licenseId;
        private set => SetProperty(ref licenseId, value);
    }

    /// <summary>Gets a formatted authoritative local expiration.</summary>
    public string Expiration
    {
        // A null expiry is stored as the "License_Perpetual" sentinel, and it is only turned into
        // display text here.
        get => expiration == "License_Perpetual" ? LicenseStatusText.Text("License_Perpetual", "Бессрочно") : expiration;
        private set => SetProperty(ref expiration, value);
    }

    /// <summary>Gets the current local machine fingerprint for offline activation.</summary>
    public string Fingerprint
    {
        get => fingerprint;
        private set => SetProperty(ref fingerprint, value);
    }

    /// <summary>Gets whether license I/O is running.</summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // CanRefresh reads isBusy, so bindings are told to re-query it only when the flag
            // actually changes.
            if (SetProperty(ref isBusy, value))
                OnPropertyChanged(nameof(CanRefresh));
        }
    }

    /// <summary>Gets whether another license refresh may start after the two-request cooldown.</summary>
    public bool CanRefresh
    {
        get
        {
            // The slots are also pruned from the background continuation, so both paths take the
            // same lock.
            lock (refreshSync)
            {
                PruneExpiredRefreshes();
                return !isBusy && secondRefreshTimestamp == null;
            }
        }
    }

    /// <summary>Gets whether a license lease is available, including while the subscription is restricted.</summary>
    public bool HasActiveLicense => manager.CurrentLease != null;

    /// <summary>Revalidates the license according to its server-required interval.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) => RefreshAndSynchronizeDeviceAsync(cancellationToken);

    /// <summary>
    /// If the older slot is still inside the cooldown, nothing can have expired, because the second
    /// slot is newer. Otherwise the second slot shifts into the first and is dropped too if it has
    /// also expired. Example: first at 70 s and second at 30 s leaves first at 30 s and second
    /// null, so CanRefresh becomes true.
    /// </summary>
    private void PruneExpiredRefreshes()
    {
        if (firstRefreshTimestamp is { } first && timeProvider.GetElapsedTime(first) < RefreshCooldown)
            return;
        firstRefreshTimestamp = secondRefreshTimestamp;
        secondRefreshTimestamp = null;
        if (firstRefreshTimestamp is { } second && timeProvider.GetElapsedTime(second) >= RefreshCooldown)
            firstRefreshTimestamp = null;
    }

    private async Task NotifyWhenRefreshCooldownExpiresAsync()
    {
        await Task.Delay(RefreshCooldown).ConfigureAwait(false);
        lock (refreshSync)
            PruneExpiredRefreshes();
        // The continuation runs off the UI thread because of ConfigureAwait(false), so the
        // notification is posted to the Avalonia dispatcher.
        Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(CanRefresh)));
    }

    private async Task<LicenseValidationResult> RefreshAndSynchronizeDeviceAsync(CancellationToken cancellationToken)
    {
        // A non-interactive sign-in never prompts. Without a session or with a blank token, the
        // code goes straight to the manager refresh.
        if (await account.EnsureSignedInAsync(interactive: false, cancellationToken).ConfigureAwait(false)
            && !string.IsNullOrWhiteSpace(tokenProvider.AccessToken))
        {
            var synchronizationResult = await manager.SynchronizeAccountLicenseAsync(
                tokenProvider.AccessToken!,
                cancellationToken).ConfigureAwait(false);
            if (synchronizationResult != null)
                return synchronizationResult;
            // A null synchronization result with no lease is reported as a server rejection. With
            // a lease still present, the code falls through to the manager refresh.
            if (manager.CurrentLease == null)
                return LicenseValidationResult.Failure(LicenseValidationCode.ServerRejected);
        }
        return await manager.RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Releases this device so the same license key can be activated elsewhere.</summary>
    /// <exception cref="InvalidOperationException">Account confirmation was canceled or failed.</exception>
    /// <exception cref="LicenseServiceException">The local license could not be deactivated.</exception>
    /// <exception cref="OperationCanceledException">Cancellation was requested.</exception>
    /// <exception cref="Exception">The local license was released, but global desktop sign-out failed.</exception>
    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        // The flag is cleared in the outer finally, so it resets on success, on failure and on
        // cancellation.
        IsBusy = true;
        try
        {
            try
            {
                await manager.DeactivateAsync(cancellationToken);
            }
            finally
            {
                // Sign-out runs only when the local lease is gone, even if manager deactivation
                // threw. CancellationToken.None keeps a canceled request from leaving the account
                // signed in.
                if (manager.CurrentLease == null)
                {
                    // The core client attempts server-side release and local cleanup; desktop policy
                    // requires the account session itself to end in the same workflow.
                    await account.SignOutAsync(CancellationToken.None);
                    UpdateFromCurrentLease();
                }
            }
        }
        catch (Exception ex) when (manager.CurrentLease == null)
        {
            // The filter means this handler only runs when local removal succeeded. An error that
            // leaves the lease in place propagates with the status unchanged.
            UpdateFromCurrentLease();
            SetLocalizedStatus(
                "License_RemoteDeactivationFailed",
                "Локальная лицензия удалена. Освободить устройство на сервере не удалось; проверьте его в личном кабинете");
            // Only the exception type name is logged. The bare throw keeps the original stack for
            // the caller.
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "LicenseSettings",
                $"Remote deactivation incomplete: {ex.GetType().Name}.");
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Lets other code in the assembly push lease changes into the displayed fields.
    /// </summary>
    internal void ReloadFromCurrentLease() => UpdateFromCurrentLease();

    private void UpdateFromCurrentLease()
    {
        var lease = manager.CurrentLease;
        SetLocalizedStatus(
            lease == null ? "License_Status_Missing" : "License_Status_Valid",
            lease == null ? "Лицензия не активирована" : "Лицензия действительна");
        LicenseId = lease?.LicenseIdHex ?? "—";
        // "—" covers both a missing lease and missing metadata. The "g" format uses the culture
        // that is current at this call.
        Expiration = lease == null ? "—" :
            !manager.HasCurrentLicenseMetadata ? "—" :
            manager.CurrentLicenseExpiresAt?.ToLocalTime().ToString("g") ?? "License_Perpetual";
    }

    private void SetLocalizedStatus(string key, string fallback)
    {
        statusKey = key;
        // The setter raises only when the fallback text differs. The explicit notification covers
        // a change of key alone.
        Status = fallback;
        OnPropertyChanged(nameof(Status));
    }

    private void RefreshLocalizedText()
    {
        // Re-formats the date because the "g" string was captured under the previous culture. The
        // perpetual sentinel needs no re-formatting, since its getter translates it.
        if (manager.CurrentLease is not null && manager.HasCurrentLicenseMetadata && manager.CurrentLicenseExpiresAt is { } expiresAt)
            Expiration = expiresAt.ToLocalTime().ToString("g");
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Expiration));
    }
}
