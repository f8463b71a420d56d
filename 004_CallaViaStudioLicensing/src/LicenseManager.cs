/*
 * Keeps this machine's license state in step with a persistent store and a licensing server, using
 * the lease verifier and the fingerprint provider. Every state-changing public call goes through
 * RunAsync, which serializes calls, holds a store operation handle and usually reloads and
 * re-verifies the stored lease first. CurrentLease holds a lease valid now, recoveryLease a signed
 * but expired lease kept so refresh and account sync can still use it, and persistedLicense the
 * last stored record with any pending refresh request id. Leases from the server are verified
 * locally before PersistAsync saves them.
 */
namespace CallaVia.Studio.Licensing;

public sealed class LicenseManager
{
    private readonly ILicenseStore store;
    private readonly LicenseLeaseVerifier verifier;
    private readonly MachineFingerprintProvider fingerprintProvider;
    private readonly LicenseApiClient apiClient;
    /// <summary>
    /// Admits one operation at a time on this instance; RunAsync takes and releases it.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    private StoredLicense? persistedLicense;
    private LicenseLease? recoveryLease;

    public LicenseManager(
        ILicenseStore store,
        LicenseLeaseVerifier verifier,
        MachineFingerprintProvider fingerprintProvider,
        LicenseApiClient apiClient)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        this.fingerprintProvider = fingerprintProvider ?? throw new ArgumentNullException(nameof(fingerprintProvider));
        this.apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
    }

    public LicenseLease? CurrentLease { get; private set; }
    /// <summary>
    /// True only when an accepted lease's stored record carries license metadata;
    /// CurrentLicenseExpiresAt is the license expiry from that metadata, separate from the lease's
    /// own ExpiresAt.
    /// </summary>
    public bool HasCurrentLicenseMetadata { get; private set; }
    public DateTimeOffset? CurrentLicenseExpiresAt { get; private set; }
    public bool HasRecoverableLease => recoveryLease is not null;

    public Task<LicenseValidationResult> MaintainAsync(
        string? accessToken,
        CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            var bestLease = CurrentLease ?? recoveryLease;
            if (bestLease is null) return LicenseValidationResult.Failure(LicenseValidationCode.Missing);
            // A perpetual lease is only re-checked locally, as is one with more than two days left
            // and no pending refresh: expiry in 3 days skips the server, expiry in 1 day
            // refreshes.
            if (bestLease.ExpiresAt is null) return ValidateCurrentLease();

            var now = DateTimeOffset.UtcNow;
            if (bestLease.ExpiresAt > now.AddDays(2) &&
                persistedLicense?.PendingRefreshRequestId is null)
            {
                return ValidateCurrentLease();
            }
            // With only an expired recovery lease, no refresh is tried and the Expired result is
            // handled like a failed refresh.
            var refreshed = CurrentLease is null
                ? LicenseValidationResult.Failure(LicenseValidationCode.Expired)
                : await RefreshCoreAsync(cancellationToken).ConfigureAwait(false);
            // Account sync is a fallback only when a token is given and the refresh failed as
            // Expired, Revoked, HeartbeatLost or NotFound; a null sync result, meaning no single
            // matching license, keeps the refresh failure.
            if (refreshed.IsValid || string.IsNullOrWhiteSpace(accessToken) ||
                refreshed.Code is not (LicenseValidationCode.Expired or LicenseValidationCode.Revoked or LicenseValidationCode.HeartbeatLost or LicenseValidationCode.NotFound))
                return refreshed;

            return await SynchronizeAccountLicenseCoreAsync(accessToken, cancellationToken).ConfigureAwait(false)
                ?? refreshed;
        },
        cancellationToken);

    /// <summary>
    /// Re-checks the in-memory lease against the current time without locking or touching the
    /// store; no lease gives Missing.
    /// </summary>
    public LicenseValidationResult ValidateCurrentLease() =>
        Verify(CurrentLease?.EncodedValue, DateTimeOffset.UtcNow);

    public Task<LicenseValidationResult> InitializeAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() => InitializeCoreAsync(cancellationToken), cancellationToken);

    private async Task<LicenseValidationResult> InitializeCoreAsync(CancellationToken cancellationToken = default)
    {
        // RunAsync has already reloaded state; this load is verified again and its result is
        // returned.
        var stored = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        return AcceptVerified(stored, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Skips the reload, so activation works on whatever in-memory state earlier calls left.
    /// </summary>
    public Task<LicenseValidationResult> ActivateInputAsync(
        string input,
        CancellationToken cancellationToken = default) =>
        RunAsync(() => ActivateInputCoreAsync(input, cancellationToken), cancellationToken, reload: false);

    private async Task<LicenseValidationResult> ActivateInputCoreAsync(
        string input,
        CancellationToken cancellationToken = default)
    {
        // Input is first tried as an encoded lease, and a valid one is stored without license
        // metadata.
        var offline = Verify(input, DateTimeOffset.UtcNow);
        if (offline.IsValid)
        {
            await PersistAsync(offline.Lease!, null, cancellationToken).ConfigureAwait(false);
            return offline;
        }

        // Only empty input or input that does not decode as a lease goes to the server as a
        // license key; a well-formed lease failing for another reason, such as its signature or
        // expiry, is returned as is.
        if (offline.Code is not LicenseValidationCode.Missing and not LicenseValidationCode.Malformed) return offline;
        var apiResult = await apiClient.ValidateKeyAsync(input, fingerprintProvider.GetCurrent(), cancellationToken).ConfigureAwait(false);
        // Server failures map to local codes, and the raw server code is passed along too.
        if (!apiResult.Valid || string.IsNullOrWhiteSpace(apiResult.Lease))
            return LicenseValidationResult.Failure(MapServerCode(apiResult.Code), apiResult.Code);

        var result = Verify(apiResult.Lease, DateTimeOffset.UtcNow);
        if (result.IsValid) await PersistAsync(result.Lease!, apiResult.License, cancellationToken).ConfigureAwait(false);
        return result;
    }

    public Task<LicenseValidationResult> ActivateOfflineLeaseAsync(
        string lease,
        CancellationToken cancellationToken = default) =>
        RunAsync(() => ActivateOfflineLeaseCoreAsync(lease, cancellationToken), cancellationToken, reload: false);

    private async Task<LicenseValidationResult> ActivateOfflineLeaseCoreAsync(
        string lease,
        CancellationToken cancellationToken = default)
    {
        var result = Verify(lease, DateTimeOffset.UtcNow);
        if (result.IsValid) await PersistAsync(result.Lease!, null, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Goes straight to the API without RunAsync, so it neither locks nor reloads.
    /// </summary>
    public Task<ActivationSession> BeginBrowserActivationAsync(CancellationToken cancellationToken = default) =>
        apiClient.CreateActivationSessionAsync(fingerprintProvider.GetCurrent(), cancellationToken);

    public Task<IReadOnlyList<AccountLicense>> GetAccountLicensesAsync(string accessToken, CancellationToken cancellationToken = default) =>
        apiClient.GetAccountLicensesAsync(accessToken, cancellationToken);

    public Task<LicenseValidationResult> ActivateAccountLicenseAsync(
        AccountLicense license,
        string accessToken,
        CancellationToken cancellationToken = default) =>
        RunAsync(() => ActivateAccountLicenseCoreAsync(license, accessToken, cancellationToken), cancellationToken, reload: false);

    private async Task<LicenseValidationResult> ActivateAccountLicenseCoreAsync(
        AccountLicense license,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(license);

        // Re-activating the license the current or recovery lease belongs to reuses that lease's
        // bound fingerprint instead of the current one.
        var result = await apiClient
            .ActivateAccountLicenseAsync(license.Id, accessToken, GetAccountActivationFingerprint(license.Id), cancellationToken)
            .ConfigureAwait(false);
        if (!result.Valid || string.IsNullOrWhiteSpace(result.Lease))
            return LicenseValidationResult.Failure(MapServerCode(result.Code), result.Code);

        var verification = Verify(result.Lease, DateTimeOffset.UtcNow);
        if (verification.IsValid)
        {
            // When the server omits license metadata, the values from the account listing are
            // stored instead.
            var metadata = result.License ?? new LicenseApiLicense(
                license.Id,
                license.ExpiresAt,
                license.MachinesCount,
                license.MaxMachines);
            await PersistAsync(verification.Lease!, metadata, cancellationToken).ConfigureAwait(false);
        }
        return verification;
    }

    public Task<LicenseValidationResult?> SynchronizeAccountLicenseAsync(
        string accessToken,
        CancellationToken cancellationToken = default) =>
        RunAsync(() => SynchronizeAccountLicenseCoreAsync(accessToken, cancellationToken), cancellationToken);

    private async Task<LicenseValidationResult?> SynchronizeAccountLicenseCoreAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var current = CurrentLease ?? recoveryLease;
        var licenses = await apiClient.GetAccountLicensesAsync(accessToken, cancellationToken).ConfigureAwait(false);
        // With no lease, a license is activated only when exactly one account license can
        // activate; none or several returns null.
        if (current is null)
        {
            var activatable = licenses.Where(license => license.CanActivate).ToArray();
            if (activatable.Length != 1) return null;
            return await ActivateAccountLicenseCoreAsync(activatable[0], accessToken, cancellationToken).ConfigureAwait(false);
        }

        // Matches on the hashed id the lease carries; anything but exactly one match returns null.
        var matching = licenses.Where(license =>
            string.Equals(ComputeLicenseIdHex(license.Id), current.LicenseIdHex, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matching.Length != 1) return null;

        // A perpetual lease is kept and only its license metadata is stored; an expiring one is
        // re-activated for a fresh lease.
        if (current.ExpiresAt is null)
        {
            var metadata = matching[0];
            await PersistAsync(
                current,
                new(metadata.Id, metadata.ExpiresAt, metadata.MachinesCount, metadata.MaxMachines),
                cancellationToken).ConfigureAwait(false);
            return LicenseValidationResult.Success(current);
        }

        return await ActivateAccountLicenseCoreAsync(matching[0], accessToken, cancellationToken).ConfigureAwait(false);
    }

    public Task<ActivationPollResult> PollBrowserActivationAsync(
        string sessionId,
        CancellationToken cancellationToken = default) =>
        RunAsync(() => PollBrowserActivationCoreAsync(sessionId, cancellationToken), cancellationToken, reload: false);

    private async Task<ActivationPollResult> PollBrowserActivationCoreAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        var poll = await apiClient.PollActivationSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        // A poll that isn't ready is returned untouched; a ready poll whose lease fails
        // verification throws instead of returning a code.
        if (!poll.IsReady) return poll;

        var verification = Verify(poll.Lease!, DateTimeOffset.UtcNow);
        if (!verification.IsValid) throw new InvalidDataException($"Activation returned an invalid lease: {verification.Code}.");

        await PersistAsync(verification.Lease!, null, cancellationToken).ConfigureAwait(false);
        return poll;
    }

    public Task<LicenseValidationResult> RefreshAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() => RefreshCoreAsync(cancellationToken), cancellationToken);

    private async Task<LicenseValidationResult> RefreshCoreAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentLease ?? recoveryLease;
        if (current is null) return LicenseValidationResult.Failure(LicenseValidationCode.Missing);
        // Perpetual leases succeed without a server call.
        if (current.ExpiresAt is null) return LicenseValidationResult.Success(current);

        var pending = persistedLicense ?? new StoredLicense(current.EncodedValue, false, null);
        // The request id is saved before the server call, so a retry after a failed or interrupted
        // attempt sends the same id; a missing, unparsable or empty GUID is replaced by a new one
        // in hyphenated D form.
        if (!Guid.TryParseExact(pending.PendingRefreshRequestId, "D", out var requestId) || requestId == Guid.Empty)
        {
            pending = pending with { PendingRefreshRequestId = Guid.NewGuid().ToString("D") };
            await store.SaveAsync(pending, cancellationToken).ConfigureAwait(false);
            persistedLicense = pending;
        }

        var result = await apiClient
            .RefreshAsync(current.EncodedValue, pending.PendingRefreshRequestId, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Valid || string.IsNullOrWhiteSpace(result.Lease))
            return LicenseValidationResult.Failure(MapServerCode(result.Code), result.Code);

        var verification = Verify(result.Lease, DateTimeOffset.UtcNow);
        // preserveCurrentMetadata keeps the stored license expiry when the refresh response has no
        // metadata.
        if (verification.IsValid)
            await PersistAsync(verification.Lease!, result.License, cancellationToken, preserveCurrentMetadata: true)
                .ConfigureAwait(false);
        return verification;
    }

    public Task DeactivateAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            await DeactivateCoreAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    private async Task DeactivateCoreAsync(CancellationToken cancellationToken)
    {
        // Captured before state is cleared because the release call below needs it.
        var current = CurrentLease;
        // Deletion ignores the caller's token so cancelling cannot skip it, and local state is
        // cleared before the server is contacted, so a failing release still leaves nothing stored
        // here.
        await store.DeleteAsync(CancellationToken.None).ConfigureAwait(false);
        ClearCurrentLicenseState();

        // Only expiring leases are released on the server; perpetual ones are just deleted.
        if (current?.ExpiresAt is not null)
            await apiClient.ReleaseAsync(current.EncodedValue, cancellationToken).ConfigureAwait(false);
    }

    private void ClearCurrentLicenseState()
    {
        CurrentLease = null;
        recoveryLease = null;
        persistedLicense = null;
        HasCurrentLicenseMetadata = false;
        CurrentLicenseExpiresAt = null;
    }

    private LicenseValidationResult Verify(string? lease, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(lease)) return LicenseValidationResult.Failure(LicenseValidationCode.Missing);

        var currentResult = verifier.Verify(lease, fingerprintProvider.GetCurrent().GetBytes(), now);
        // Other fingerprints are tried only on a mismatch, since no other outcome depends on the
        // fingerprint; the first non-mismatch result, success or not, wins, and otherwise the last
        // mismatch is returned.
        if (currentResult.Code is not LicenseValidationCode.FingerprintMismatch) return currentResult;

        LicenseValidationResult? lastMismatch = null;
        foreach (var candidate in fingerprintProvider.GetVerificationCandidates())
        {
            var result = verifier.Verify(lease, candidate.GetBytes(), now);
            if (result.Code is not LicenseValidationCode.FingerprintMismatch) return result;
            lastMismatch = result;
        }
        return lastMismatch ?? LicenseValidationResult.Failure(LicenseValidationCode.FingerprintMismatch);
    }

    private LicenseValidationResult AcceptVerified(StoredLicense? stored, DateTimeOffset now)
    {
        var result = Verify(stored?.Lease, now);
        // The record is kept even when its lease fails, so a pending refresh request id survives;
        // an Expired result's lease becomes the recovery lease.
        persistedLicense = stored;
        recoveryLease = result.Code is LicenseValidationCode.Expired ? result.Lease : null;
        CurrentLease = result.IsValid ? result.Lease : null;
        HasCurrentLicenseMetadata = result.IsValid && (stored?.HasLicenseMetadata ?? false);
        CurrentLicenseExpiresAt = HasCurrentLicenseMetadata ? stored!.LicenseExpiresAt : null;
        return result;
    }

    private async Task PersistAsync(
        LicenseLease lease,
        LicenseApiLicense? metadata,
        CancellationToken cancellationToken,
        bool preserveCurrentMetadata = false)
    {
        // New metadata wins; otherwise, with preserveCurrentMetadata, the existing flag and
        // license expiry carry over, else both reset.
        var hasMetadata = metadata is not null || (preserveCurrentMetadata && HasCurrentLicenseMetadata);
        var licenseExpiresAt = metadata?.ExpiresAt ?? (preserveCurrentMetadata && HasCurrentLicenseMetadata ? CurrentLicenseExpiresAt : null);
        var saved = new StoredLicense(lease.EncodedValue, hasMetadata, licenseExpiresAt);
        // Saved before memory changes, so a failed save leaves in-memory state as it was.
        await store.SaveAsync(saved, cancellationToken).ConfigureAwait(false);
        persistedLicense = saved;
        recoveryLease = null;
        CurrentLease = lease;
        HasCurrentLicenseMetadata = hasMetadata;
        CurrentLicenseExpiresAt = licenseExpiresAt;
    }

    private async Task<T> RunAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken,
        bool reload = true)
    {
        // The wait sits before try, so a cancelled wait never releases a slot it did not take.
        await operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The store's operation handle is held for the whole operation and disposed before the
            // semaphore is released.
            await using var sharedOperation = await store.AcquireOperationAsync(cancellationToken).ConfigureAwait(false);
            if (reload)
            {
                // Replaces all in-memory state with the freshly verified stored record.
                var fresh = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
                AcceptVerified(fresh, DateTimeOffset.UtcNow);
            }
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            operations.Release();
        }
    }

    private MachineFingerprint GetAccountActivationFingerprint(string licenseId)
    {
        var current = CurrentLease ?? recoveryLease;
        if (current is not null && current.LicenseIdHex == ComputeLicenseIdHex(licenseId))
            return new(Convert.FromHexString(current.FingerprintHex));

        return fingerprintProvider.GetCurrent();
    }

    /// <summary>
    /// Keeps the first 8 bytes of the SHA-256 of the UTF-8 id as 16 lowercase hex characters, the
    /// form the verifier uses for LicenseIdHex.
    /// </summary>
    internal static string ComputeLicenseIdHex(string licenseId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseId);
        return Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(licenseId)).AsSpan(0, 8))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Unknown or null server codes become ServerRejected.
    /// </summary>
    private static LicenseValidationCode MapServerCode(string? code) => code switch
    {
        "EXPIRED" or "LEASE_EXPIRED" => LicenseValidationCode.Expired,
        "BOUND_MISMATCH" => LicenseValidationCode.FingerprintMismatch,
        "LEASE_INVALID_SIGNATURE" => LicenseValidationCode.InvalidSignature,
        "LEASE_REVOKED" => LicenseValidationCode.Revoked,
        "HEARTBEAT_LOST" => LicenseValidationCode.HeartbeatLost,
        "INACTIVE" => LicenseValidationCode.Inactive,
        "SUSPENDED" => LicenseValidationCode.Suspended,
        "MACHINE_LIMIT" => LicenseValidationCode.MachineLimit,
        "LEASE_UNKNOWN" or "NOT_FOUND" => LicenseValidationCode.NotFound,
        "BOUND_EMPTY" or "SAAS_NO_MACHINES" => LicenseValidationCode.ActivationRequired,
        _ => LicenseValidationCode.ServerRejected
    };
}
