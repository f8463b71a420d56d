/*
 * Keeps the local license lease renewed in the background: Start launches one worker that calls
 * MaintainOnceAsync at once and then every five minutes until DisposeAsync cancels it. Each pass
 * first renews without an access token; for failures a sign-in can cure, it signs in silently and
 * retries with the provider's token. The lifecycle lock makes Start and DisposeAsync agree on
 * whether a worker exists, so a disposed service never starts one.
 */
using CallaVia.Studio.Auth;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Licensing;

namespace CallaVia.Studio.Services;

public sealed class LicenseMaintenanceService : IAsyncDisposable
{
    private readonly LicenseManager _manager;
    private readonly ICallaViaAccountService _account;
    private readonly IAccessTokenProvider _tokens;
    private readonly CancellationTokenSource _stopping = new();
    private readonly object _lifecycle = new();
    private Task? _worker;
    private bool _disposed;

    public LicenseMaintenanceService(
        LicenseManager manager,
        ICallaViaAccountService account,
        IAccessTokenProvider tokens)
    {
        _manager = manager;
        _account = account;
        _tokens = tokens;
    }

    public void Start()
    {
        lock (_lifecycle)
        {
            if (!_disposed && _worker is null)
                _worker = Task.Run(() => RunAsync(_stopping.Token));
        }
    }

    public async Task<LicenseValidationResult> MaintainOnceAsync(
        CancellationToken cancellationToken)
    {
        var lease = _manager.CurrentLease;
        // With no recoverable lease and no lease carrying an expiry there is nothing to renew, so
        // only the stored lease is checked locally.
        if (!_manager.HasRecoverableLease &&
            (lease is null || lease.ExpiresAt is null))
            return _manager.ValidateCurrentLease();

        var result = await _manager.MaintainAsync(null, cancellationToken)
            .ConfigureAwait(false);
        // Only expired, revoked, unregistered-machine and unknown-license failures lead to a
        // sign-in retry; every other result is returned unchanged.
        if (result.IsValid || result.Code is not (
            LicenseValidationCode.TokenExpired or
            LicenseValidationCode.TokenRevoked or
            LicenseValidationCode.MachineNotRegistered or
            LicenseValidationCode.LicenseUnknown))
            return result;

        // Sign-in is non-interactive, so a background pass never prompts; if it fails, the first
        // result is kept.
        if (!await _account.EnsureSignedInAsync(
                interactive: false, cancellationToken).ConfigureAwait(false))
            return result;
        return await _manager.MaintainAsync(
                _tokens.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
            do
            {
                try
                {
                    var result = await MaintainOnceAsync(cancellationToken)
                        .ConfigureAwait(false);
                    // TokenMissing results are not logged; other invalid results are logged as
                    // warnings, and the loop continues either way.
                    if (!result.IsValid &&
                        result.Code != LicenseValidationCode.TokenMissing)
                        DiagnosticsLogger.Warn(
                            "LicenseMaintenance",
                            $"Renewal deferred: {result.Code}.");
                }
                catch (OperationCanceledException) when (
                    cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Warn(
                        "LicenseMaintenance",
                        $"Renewal failed; stored permission retained: {ex.GetType().Name}.");
                }
            } while (await timer.WaitForNextTickAsync(cancellationToken)
                .ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? worker;
        lock (_lifecycle)
        {
            if (_disposed) return;
            _disposed = true;
            _stopping.Cancel();
            worker = _worker;
        }
        // The worker is awaited outside the lock, and the token source is disposed only after the
        // worker ends, so the loop never reads a disposed token. RunAsync swallows its own
        // cancellation, so this await does not throw on cancel.
        if (worker is not null)
            await worker.ConfigureAwait(false);
        _stopping.Dispose();
    }
}
