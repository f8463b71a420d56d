/*
 * Keeps one signed-in session for the app. It covers browser sign-in, silent restore from a token
 * store, access-token refresh and sign-out, and it exposes the current access token and actor
 * identity. In-memory session fields are changed under _sessionGate, while load, compare and write
 * sequences on the store are serialized by _persistenceGate plus a store operation scope.
 * _sessionGeneration rises on every new session and every clear, so async work that captured an
 * older value drops its result instead of overwriting newer state. Sign-in, refresh and restore
 * each keep one shared in-flight task, and committed results flow through ApplyAndSaveSessionAsync
 * and FinishCommit, which reschedule the refresh timer and raise the change events.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync;

namespace CallaVia.Studio.Auth;

/// <summary>
/// OIDC Authorization Code + PKCE + native loopback per RFC 8252.
/// </summary>
public sealed partial class OidcAuthService : IAccessTokenProvider, ICallaViaAccountService, IProjectSyncActorIdentityProvider
{
    private readonly OidcClient _oidcClient;
    private readonly ITokenStore _tokenStore;
    /// <summary>
    /// Defaults to the system clock; the internal constructor can supply another provider, which
    /// then drives every expiry check and timer here.
    /// </summary>
    private readonly TimeProvider _timeProvider = TimeProvider.System;
    /// <summary>
    /// Guards every in-memory session field below; its scope is a ref struct, so it is only held in
    /// short synchronous sections and never across an await.
    /// </summary>
    private readonly Lock _sessionGate = new();
    /// <summary>
    /// Serializes token-store sequences across refresh, restore and clear, so one
    /// load-compare-write cannot interleave with another in this instance.
    /// </summary>
    private readonly SemaphoreSlim _persistenceGate = new(1, 1);
    private ITimer? _refreshTimer;
    /// <summary>
    /// Index of the next delay in RefreshRetryDelays; reset to zero once a refreshed or committed
    /// session has been saved.
    /// </summary>
    private int _refreshFailureCount;
    /// <summary>
    /// Used by ExecuteTransportRetryAsync: after a transport failure on attempt 0 it waits 500 ms,
    /// after attempt 1 it waits 1500 ms, and a failure on attempt 2 propagates, giving at most
    /// three attempts.
    /// </summary>
    private static readonly TimeSpan[] InteractiveLoginRetryDelays =
    [
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(1500)
    ];
    /// <summary>
    /// Backoff for failed refreshes; the failure count saturates at the last entry, so from the
    /// fourth failure on every retry waits five minutes.
    /// </summary>
    private static readonly TimeSpan[] RefreshRetryDelays =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5)
    ];

    private string? _accessToken;
    private string? _refreshToken;
    private string? _idToken;
    private DateTimeOffset? _accessTokenExpiration;
    /// <summary>
    /// Shared task for a running refresh; concurrent callers get this same task instead of starting
    /// a second token request.
    /// </summary>
    private Task<string?>? _refreshInFlight;
    private Task<bool>? _signInInFlight;
    private Task<bool>? _restoreInFlight;
    /// <summary>
    /// Incremented by a new-session commit and by every clear; async work captures it and abandons
    /// its result when it no longer matches.
    /// </summary>
    private int _sessionGeneration;
    /// <summary>
    /// Set by a clear and reset only when a session is committed; while set, StartRefresh returns
    /// null and TrySilentLoginAsync returns false, so a sign-out is not undone by a background
    /// restore.
    /// </summary>
    private bool _localSessionCleared;
    /// <summary>
    /// Actor and tokens loaded from the store by a restore that still needs a refresh; StartRefresh
    /// prefers these tokens over the in-memory ones.
    /// </summary>
    private ProjectSyncActorIdentity? _pendingRestoreActor;
    private TokenSet? _pendingRestoreTokens;
    /// <summary>
    /// What this instance believes the store held before its last save; compared with store
    /// contents to tell its own writes from another writer's.
    /// </summary>
    private TokenSet? _persistedTokens;
    /// <summary>
    /// True once a session has been committed here, telling ClearLocalSessionAsync that store
    /// contents must be checked before clearing.
    /// </summary>
    private bool _hasPersistedSnapshot;
    /// <summary>
    /// True between applying tokens in memory and finishing SaveAsync; in that window the store
    /// still holds the previous tokens.
    /// </summary>
    private bool _pendingPersistence;
    private ProjectSyncActorIdentity? _currentActor;
    /// <summary>
    /// Bumped with checked arithmetic on each actor change, so an overflow throws instead of
    /// wrapping to a value a caller may already have seen.
    /// </summary>
    private long _actorGeneration;

    public event Action? StateChanged;
    public event Action? ActorIdentityChanged;

    /// <summary>
    /// Uses the given store if one is passed, otherwise a platform-specific store chosen by
    /// operating system; the loopback port sets the redirect URI.
    /// </summary>
    public OidcAuthService(string authority, string clientId, int loopbackPort = 7890,
        ITokenStore? tokenStore = null)
    {
        var browser = new LoopbackBrowser(loopbackPort);
        _tokenStore = tokenStore ?? (OperatingSystem.IsWindows()
            ? new WindowsProtectedTokenStore()
            : new UnixFileTokenStore());
        var options = CreateOptions(authority, clientId, browser);
        _oidcClient = new OidcClient(options);
    }

    /// <summary>
    /// Both the client and the store are required and throw on null; a null time provider falls
    /// back to the system clock.
    /// </summary>
    internal OidcAuthService(OidcClient oidcClient, ITokenStore tokenStore, TimeProvider? timeProvider = null)
    {
        _oidcClient = oidcClient ?? throw new ArgumentNullException(nameof(oidcClient));
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Trims a trailing slash from the authority and uses the same loopback URI for both sign-in
    /// and post-logout redirects. The scope includes offline_access, the standard OIDC scope for a
    /// refresh token, which every refresh path here depends on.
    /// </summary>
    internal static OidcClientOptions CreateOptions(
        string authority, string clientId, LoopbackBrowser browser)
    {
        ArgumentNullException.ThrowIfNull(browser);
        var options = new OidcClientOptions
        {
            Authority = authority.TrimEnd('/'),
            ClientId = clientId,
            RedirectUri = browser.RedirectUri,
            PostLogoutRedirectUri = browser.RedirectUri,
            Scope = "openid profile email roles offline_access alice_hub project_sync.delegate",
            Browser = browser,
            IdentityTokenValidator = new JwtHandlerIdentityTokenValidator(),
            RefreshTokenInnerHttpHandler = new HttpClientHandler()
        };
        // Requires a signed identity token and a discovery document with a key set, but does not
        // require the access-token hash claim.
        options.Policy = new Policy
        {
            RequireAccessTokenHash = false,
            RequireIdentityTokenSignature = true,
            Discovery = new DiscoveryPolicy
            {
                RequireKeySet = true,
            },
        };
        // Removing iss from the filtered claims keeps the issuer claim on result.User, from which
        // LoginCoreAsync builds the actor.
        options.FilteredClaims.Remove("iss");
        return options;
    }

    /// <summary>
    /// True with a non-empty token whose expiry is unknown or still in the future; unlike
    /// GetValidAccessTokenAsync, it applies no one-minute margin.
    /// </summary>
    public bool IsAuthenticated
    {
        get
        {
            using var _ = _sessionGate.EnterScope();
            return !string.IsNullOrEmpty(_accessToken)
                && (_accessTokenExpiration is null
                    || _accessTokenExpiration.Value > _timeProvider.GetUtcNow());
        }
    }

    public string? AccessToken
    {
        get
        {
            using var _ = _sessionGate.EnterScope();
            return _accessToken;
        }
    }

    public long SessionGeneration
    {
        get
        {
            using var _ = _sessionGate.EnterScope();
            return _sessionGeneration;
        }
    }

    public ProjectSyncActorIdentity? CurrentActor
    {
        get
        {
            using var _ = _sessionGate.EnterScope();
            return _currentActor;
        }
    }

    public long ActorGeneration
    {
        get
        {
            using var _ = _sessionGate.EnterScope();
            return _actorGeneration;
        }
    }

    /// <summary>
    /// With no token in memory, it first runs or joins a silent restore. Cancellation only ends
    /// this caller's wait; the shared restore keeps running.
    /// </summary>
    public async Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(AccessToken))
        {
            var restored = await TrySilentLoginAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            if (!restored)
            {
                return null;
            }
        }

        // Returns the cached token only if more than a minute remains: with expiry 90 s away it is
        // returned, while with 30 s left or an unknown expiry the code falls through to a refresh.
        using (_sessionGate.EnterScope())
        {
            if (_accessTokenExpiration is { } expiration
                && expiration > _timeProvider.GetUtcNow().AddMinutes(1))
            {
                return _accessToken;
            }
        }

        return await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancellation is always rethrown, and any other failure of the silent path is logged and
    /// treated as not signed in. Only an interactive call goes on to the browser sign-in, whose
    /// errors are logged and reported as false.
    /// </summary>
    public async Task<bool> EnsureSignedInAsync(
        bool interactive,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!string.IsNullOrEmpty(await GetValidAccessTokenAsync(cancellationToken)))
            {
                return true;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Warn(
                "Auth",
                $"Тихое восстановление сессии не удалось: {exception.Message}");
        }

        if (!interactive)
        {
            return false;
        }

        try
        {
            return await SignInAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("Auth", exception);
            return false;
        }
    }

    /// <summary>
    /// Concurrent callers join the running sign-in, each waiting with its own token. The generation
    /// captured here lets the commit refuse to land if a clear or another session intervened
    /// meanwhile.
    /// </summary>
    public Task<bool> SignInAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        TaskCompletionSource<bool> completion;
        int generation;
        using (_sessionGate.EnterScope())
        {
            if (_signInInFlight is { IsCompleted: false } inFlight)
            {
                return _signInInFlight.WaitAsync(cancellationToken);
            }

            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _signInInFlight = completion.Task;
            generation = _sessionGeneration;
        }

        // Fire-and-forget is acceptable because CompleteSignInAsync routes every outcome into the
        // completion source; note that the first caller's token is the one passed to the login
        // itself.
        _ = CompleteSignInAsync(completion, generation, cancellationToken);
        return completion.Task;
    }

    private async Task CompleteSignInAsync(
        TaskCompletionSource<bool> completion,
        int generation,
        CancellationToken cancellationToken)
    {
        try
        {
            var result = await LoginCoreAsync(generation, cancellationToken).ConfigureAwait(false);
            // A login error result becomes false rather than an exception.
            completion.TrySetResult(!result.IsError);
        }
        catch (OperationCanceledException canceled)
        {
            completion.TrySetCanceled(canceled.CancellationToken);
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await LogoutAsync(cancellationToken);
    }

    public Task ResetLocalSessionAsync()
    {
        return ClearLocalSessionAsync();
    }

    public Task<bool> TryResetLocalSessionAsync(long expectedGeneration)
    {
        return ClearLocalSessionAsync(expectedGeneration);
    }

    /// <summary>
    /// Unlike SignInAsync, it shares no in-flight task, so two calls can open two browser logins;
    /// the later commit invalidates the earlier by generation.
    /// </summary>
    public Task<LoginResult> LoginAsync(CancellationToken cancellationToken = default)
    {
        int generation;
        using (_sessionGate.EnterScope())
        {
            generation = _sessionGeneration;
        }

        return LoginCoreAsync(generation, cancellationToken);
    }

    /// <summary>
    /// Errors from the client are returned as results, not thrown. The actor is optional: it stays
    /// null when there is no user or TryCreateFromValidatedPrincipal fails.
    /// </summary>
    private async Task<LoginResult> LoginCoreAsync(int generation, CancellationToken cancellationToken)
    {
        var result = await ExecuteTransportRetryAsync(
            token => _oidcClient.LoginAsync(new LoginRequest(), token),
            cancellationToken,
            Task.Delay).ConfigureAwait(false);
        if (result.IsError)
        {
            return result;
        }

        ProjectSyncActorIdentity? actor = null;
        if (result.User is not null)
        {
            ProjectSyncActorIdentity.TryCreateFromValidatedPrincipal(
                result.User,
                out actor);
        }

        // The actor's issuer and subject are stored with the tokens so that a later restore can
        // rebuild the actor without a new login.
        var tokens = new TokenSet
        {
            AccessToken = result.AccessToken,
            RefreshToken = result.RefreshToken,
            IdentityToken = result.IdentityToken,
            AccessTokenExpiration = result.AccessTokenExpiration,
            ProjectSyncActorIssuer = actor?.Issuer,
            ProjectSyncActorSubject = actor?.Subject
        };
        // The commit is a new session; if the generation moved during the login, the caller gets
        // an error result instead of the tokens.
        if (!await CommitSessionAsync(tokens, actor, generation, newSession: true).ConfigureAwait(false))
        {
            return new LoginResult("Session changed while signing in.");
        }
        return result;
    }

    /// <summary>
    /// Retries only when the exception chain contains an HttpRequestException, cancellation has not
    /// been requested and a delay remains. Any other failure propagates at once; delayAsync comes
    /// from the caller, and LoginCoreAsync passes Task.Delay.
    /// </summary>
    internal static async Task<T> ExecuteTransportRetryAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task> delayAsync)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(delayAsync);

        for (var attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
                when (attempt < InteractiveLoginRetryDelays.Length
                    && !cancellationToken.IsCancellationRequested
                    && ContainsHttpRequestException(exception))
            {
                var delay = InteractiveLoginRetryDelays[attempt];
                await delayAsync(delay, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Follows InnerException links only, so for an AggregateException just its first inner chain
    /// is examined.
    /// </summary>
    private static bool ContainsHttpRequestException(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            if (current is HttpRequestException)
            {
                return true;
            }
        }
        return false;
    }

    public Task<string?> RefreshAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // WaitAsync lets this caller stop waiting without cancelling the shared refresh.
        return StartRefresh().WaitAsync(cancellationToken);
    }

    /// <summary>
    /// When expectedGeneration is given, it must match the current generation; that test binds
    /// tighter than the ||. The method also returns null with no network call after a clear or when
    /// neither an in-memory refresh token nor pending restore tokens exist.
    /// </summary>
    private Task<string?> StartRefresh(int? expectedGeneration = null)
    {
        TaskCompletionSource<string?> completion;
        TokenSet tokens;
        ProjectSyncActorIdentity? storedActor;
        int generation;
        using (_sessionGate.EnterScope())
        {
            if (expectedGeneration is { } requestedGeneration
                && requestedGeneration != _sessionGeneration
                || _localSessionCleared
                || (string.IsNullOrEmpty(_refreshToken) && _pendingRestoreTokens is null))
            {
                return Task.FromResult<string?>(null);
            }
            if (_refreshInFlight is { IsCompleted: false } inFlight)
            {
                return _refreshInFlight;
            }

            completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _refreshInFlight = completion.Task;
            generation = _sessionGeneration;
            // The actor falls back to the one from a pending restore, because a restore sets no
            // current actor until its refresh commits.
            storedActor = _currentActor ?? _pendingRestoreActor;
            tokens = _pendingRestoreTokens is { } pendingTokens
                ? CopyTokens(pendingTokens, storedActor)
                : SnapshotTokensLocked(storedActor);
        }

        _ = CompleteRefreshAsync(completion, tokens, storedActor, generation);
        return completion.Task;
    }

    /// <summary>
    /// Transient failures (cancellation, timeout, I/O, or any HTTP request failure in the chain)
    /// schedule a backoff retry. The exception is still passed to every waiting caller.
    /// </summary>
    private async Task CompleteRefreshAsync(
        TaskCompletionSource<string?> completion,
        TokenSet tokens,
        ProjectSyncActorIdentity? actor,
        int generation)
    {
        try
        {
            var token = await RefreshCoreAsync(tokens, actor, generation).ConfigureAwait(false);
            completion.TrySetResult(token);
        }
        catch (Exception exception)
        {
            if (exception is OperationCanceledException
                or TimeoutException
                or IOException
                || ContainsHttpRequestException(exception))
            {
                ScheduleRefreshRetry(generation);
            }
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Runs under both the persistence gate and a store operation, and reloads the store first so
    /// that a refresh by another writer is not overwritten with stale tokens.
    /// </summary>
    private async Task<string?> RefreshCoreAsync(
        TokenSet tokens,
        ProjectSyncActorIdentity? actorOnSuccess,
        int sessionGeneration)
    {
        var commit = new SessionCommit(sessionGeneration);
        await _persistenceGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await using var operation = await _tokenStore.AcquireOperationAsync(CancellationToken.None)
                .ConfigureAwait(false);
            var saved = await _tokenStore.LoadAsync().ConfigureAwait(false);
            bool localChangePending;
            bool accountChanged;
            using (_sessionGate.EnterScope())
            {
                if (sessionGeneration != _sessionGeneration || _localSessionCleared)
                {
                    return null;
                }
                // A local save is pending when the store still holds what this instance last saw;
                // then the in-memory tokens are newer and are kept.
                localChangePending = _pendingPersistence
                    && SameTokens(saved, _persistedTokens);
                // Otherwise an empty store or a different stored actor means the account changed
                // elsewhere. A null actorOnSuccess never matches, so it also lands here.
                accountChanged = !localChangePending && (saved is null
                    || !MatchesActor(saved, actorOnSuccess));
                if (!accountChanged && !localChangePending)
                {
                    // With the same actor, the stored tokens are used. For example, if another
                    // process rotated the refresh token, the newer stored one is sent instead of
                    // the stale in-memory one.
                    tokens = CopyTokens(saved!, actorOnSuccess);
                }
            }
            if (accountChanged)
            {
                // Clears the local session under the captured generation; FinishCommit then raises
                // the events but schedules no refresh.
                InvalidateLocalSession(sessionGeneration, commit);
                return null;
            }

            var result = await _oidcClient
                .RefreshTokenAsync(tokens.RefreshToken!)
                .ConfigureAwait(false);
            if (result.IsError)
            {
                // These OAuth error codes will not succeed on retry, so only other errors schedule
                // a backoff; either way the current session is left in place and null is returned.
                if (result.Error is not (
                    "invalid_grant" or "invalid_client" or "unauthorized_client"
                    or "invalid_scope" or "unsupported_grant_type"))
                {
                    ScheduleRefreshRetry(sessionGeneration);
                }
                return null;
            }
            tokens.AccessToken = result.AccessToken;
            // Keeps the previous refresh and identity tokens when the response omits them.
            tokens.RefreshToken = result.RefreshToken ?? tokens.RefreshToken;
            tokens.IdentityToken = result.IdentityToken ?? tokens.IdentityToken;
            tokens.AccessTokenExpiration = result.AccessTokenExpiration;
            await ApplyAndSaveSessionAsync(
                tokens,
                actorOnSuccess,
                commit,
                saved,
                persist: true).ConfigureAwait(false);
        }
        finally
        {
            // Released before FinishCommit so event handlers run without the persistence gate
            // held.
            _persistenceGate.Release();
            FinishCommit(commit);
        }

        // Yields the new token only if this commit was applied and no clear or new session
        // followed it.
        using (_sessionGate.EnterScope())
        {
            return commit.Applied && sessionGeneration == _sessionGeneration
                ? tokens.AccessToken
                : null;
        }
    }

    /// <summary>
    /// The local session is cleared first, and the remote end-session request is skipped when the
    /// generation moved meanwhile or no identity token exists.
    /// </summary>
    public async Task<LogoutResult> LogoutAsync(CancellationToken cancellationToken = default)
    {
        string? idToken;
        int logoutGeneration;
        using (_sessionGate.EnterScope())
        {
            idToken = _idToken;
            logoutGeneration = _sessionGeneration;
        }

        if (!await ClearLocalSessionAsync(logoutGeneration).ConfigureAwait(false))
        {
            return new LogoutResult();
        }

        if (string.IsNullOrEmpty(idToken))
        {
            return new LogoutResult();
        }

        try
        {
            // Network and cancellation failures are swallowed because the local session is already
            // gone; other exceptions propagate.
            return await _oidcClient.LogoutAsync(new LogoutRequest { IdTokenHint = idToken }, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            return new LogoutResult();
        }
    }

    /// <summary>
    /// Clears memory at once, then clears the store only if it still holds tokens this instance
    /// expects, so tokens written by another writer for a different session are left in place.
    /// </summary>
    private async Task<bool> ClearLocalSessionAsync(long? expectedGeneration = null)
    {
        int generation;
        TokenSet? expectedStoredTokens;
        TokenSet? previousStoredTokens;
        bool hasPersistedSnapshot;
        bool actorChanged;
        using (_sessionGate.EnterScope())
        {
            if (expectedGeneration is { } requestedGeneration
                && requestedGeneration != _sessionGeneration)
            {
                return false;
            }

            previousStoredTokens = _persistedTokens;
            // During a pending save the store may hold either the tokens being saved or the
            // previous ones, so both are accepted below.
            expectedStoredTokens = _pendingPersistence
                ? SnapshotTokensLocked(_currentActor)
                : _persistedTokens ?? _pendingRestoreTokens;
            // Pending restore tokens count as a snapshot because they were just read from the
            // store.
            hasPersistedSnapshot = _hasPersistedSnapshot || _pendingRestoreTokens is not null;
            actorChanged = ClearSessionLocked();
            generation = _sessionGeneration;
        }
        try
        {
            // Events are raised before the store work, and the finally ensures the store is still
            // handled if a handler throws.
            RaiseStateChanged(actorChanged);
        }
        finally
        {
            await _persistenceGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await using var operation = await _tokenStore.AcquireOperationAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                bool generationCurrent;
                using (_sessionGate.EnterScope())
                {
                    generationCurrent = generation == _sessionGeneration;
                }
                // A session committed after this clear supersedes it, so the store is left alone.
                if (generationCurrent)
                {
                    var current = hasPersistedSnapshot
                        ? await _tokenStore.LoadAsync().ConfigureAwait(false)
                        : null;
                    // With no snapshot, the store is cleared without loading it.
                    if (!hasPersistedSnapshot
                        || SameTokens(current, expectedStoredTokens)
                        || SameTokens(current, previousStoredTokens))
                    {
                        await _tokenStore.ClearAsync().ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                _persistenceGate.Release();
            }
        }

        return true;
    }

    /// <summary>
    /// The header is fixed when the client is created, so later refreshes do not update it; with no
    /// token, no header is set.
    /// </summary>
    public HttpClient CreateAuthenticatedHttpClient()
    {
        var client = new HttpClient();
        var token = AccessToken;
        if (!string.IsNullOrEmpty(token))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }


    /// <summary>
    /// Returns false after a clear until a session is committed again, and otherwise joins or
    /// starts the single shared restore.
    /// </summary>
    public Task<bool> TrySilentLoginAsync()
    {
        TaskCompletionSource<bool> completion;
        int generation;
        using (_sessionGate.EnterScope())
        {
            if (_localSessionCleared)
            {
                return Task.FromResult(false);
            }
            if (_restoreInFlight is { IsCompleted: false } inFlight)
            {
                return inFlight;
            }

            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _restoreInFlight = completion.Task;
            generation = _sessionGeneration;
        }

        _ = CompleteRestoreAsync(completion, generation);
        return completion.Task;
    }

    private async Task CompleteRestoreAsync(TaskCompletionSource<bool> completion, int generation)
    {
        try
        {
            var restored = await RestoreCoreAsync(generation).ConfigureAwait(false);
            completion.TrySetResult(restored);
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    private async Task<bool> RestoreCoreAsync(int generation)
    {
        // Acquire the same lock as interactive mutations before reading tokens.
        // A newer interactive login may hold the lock while refreshing, and this
        // older restore must neither clear it nor replace the in-memory session.
        await _persistenceGate.WaitAsync().ConfigureAwait(false);
        TokenSet? saved;
        ProjectSyncActorIdentity actor;
        bool needsRefresh;
        try
        {
            await using var operation = await _tokenStore.AcquireOperationAsync(CancellationToken.None)
                .ConfigureAwait(false);
            using (_sessionGate.EnterScope())
            {
                if (generation != _sessionGeneration || _localSessionCleared)
                {
                    return false;
                }
            }
            saved = await _tokenStore.LoadAsync().ConfigureAwait(false);
        }
        finally
        {
            _persistenceGate.Release();
        }
        // Stored tokens are usable only with a refresh token and a valid actor issuer and subject.
        if (saved is null || string.IsNullOrEmpty(saved.RefreshToken))
        {
            return false;
        }
        if (!ProjectSyncActorIdentity.TryCreate(
                saved.ProjectSyncActorIssuer,
                saved.ProjectSyncActorSubject,
                out actor))
        {
            return false;
        }

        using (_sessionGate.EnterScope())
        {
            if (generation != _sessionGeneration || _localSessionCleared)
            {
                return false;
            }
            // A session committed here in the meantime wins; the lock allows the nested entry made
            // by IsAuthenticated.
            if (!string.IsNullOrEmpty(_accessToken) && _currentActor is not null)
            {
                return IsAuthenticated;
            }
            _pendingRestoreActor = actor;
            _pendingRestoreTokens = saved;
            // Refresh is needed when the stored expiry is unknown or within one minute of now.
            needsRefresh = saved.AccessTokenExpiration is null
                || saved.AccessTokenExpiration.Value <= _timeProvider.GetUtcNow().AddMinutes(1);
        }
        // The refresh path picks up the pending restore tokens through StartRefresh; otherwise the
        // stored tokens are committed without being written back.
        return needsRefresh
            ? !string.IsNullOrEmpty(await StartRefresh().ConfigureAwait(false))
            : await CommitSessionAsync(saved, actor, generation, persist: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Works in two phases. First it applies tokens in memory and marks persistence pending, then
    /// it saves outside the gate and confirms the persisted snapshot. It does nothing if the
    /// generation moved, or after a clear unless this is a new session.
    /// </summary>
    private async Task ApplyAndSaveSessionAsync(
        TokenSet tokens,
        ProjectSyncActorIdentity actor,
        SessionCommit commit,
        TokenSet? saved,
        bool newSession = false,
        bool persist = true)
    {
        using (_sessionGate.EnterScope())
        {
            if (commit.Generation != _sessionGeneration
                || (_localSessionCleared && !newSession))
            {
                return;
            }
            if (newSession)
            {
                // A new session gets a new generation, so older refresh or restore work drops its
                // results; the commit records it for FinishCommit.
                commit.Generation = ++_sessionGeneration;
                _refreshInFlight = null;
                _restoreInFlight = null;
            }
            _localSessionCleared = false;
            _accessToken = tokens.AccessToken;
            _refreshToken = tokens.RefreshToken;
            _idToken = tokens.IdentityToken;
            _accessTokenExpiration = tokens.AccessTokenExpiration;
            _pendingRestoreActor = null;
            _pendingRestoreTokens = null;
            // Records what the store held before this save, with the actor taken from those stored
            // fields.
            _persistedTokens = saved is null ? null : CopyTokens(saved, ActorFromTokens(saved));
            _hasPersistedSnapshot = true;
            _pendingPersistence = persist;
            commit.ActorChanged = SetActorLocked(actor);
            commit.Applied = true;
        }

        if (persist)
        {
            await _tokenStore.SaveAsync(tokens).ConfigureAwait(false);
        }
        using (_sessionGate.EnterScope())
        {
            // If a clear or new session happened during the save, the snapshot is left as the
            // newer state set it.
            if (commit.Generation != _sessionGeneration)
            {
                return;
            }
            _persistedTokens = CopyTokens(tokens, actor);
            _pendingPersistence = false;
            _refreshFailureCount = 0;
        }
    }

    /// <summary>
    /// Events fire only for an applied commit that is still current. Invalidated commits raise them
    /// without scheduling a refresh, and the timer is set while holding the gate, as
    /// ScheduleAutoRefresh requires.
    /// </summary>
    private void FinishCommit(SessionCommit commit)
    {
        bool raise;
        using (_sessionGate.EnterScope())
        {
            raise = commit.Applied && commit.Generation == _sessionGeneration;
            if (raise && !commit.Invalidated)
            {
                ScheduleAutoRefresh();
            }
        }
        if (raise)
        {
            RaiseStateChanged(commit.ActorChanged);
        }
    }

    /// <summary>
    /// The caller must hold _sessionGate. In-flight tasks are dropped so new calls start fresh; any
    /// still running see the bumped generation and discard their results. It returns whether the
    /// actor changed.
    /// </summary>
    private bool ClearSessionLocked()
    {
        _sessionGeneration++;
        _localSessionCleared = true;
        _refreshTimer?.Dispose();
        _refreshTimer = null;
        _refreshInFlight = null;
        _restoreInFlight = null;
        _signInInFlight = null;
        _accessToken = null;
        _refreshToken = null;
        _idToken = null;
        _accessTokenExpiration = null;
        _pendingRestoreActor = null;
        _pendingRestoreTokens = null;
        _persistedTokens = null;
        _hasPersistedSnapshot = false;
        _pendingPersistence = false;
        return SetActorLocked(null);
    }

    /// <summary>
    /// Marks the commit as applied and invalidated under the new generation, so FinishCommit raises
    /// the change events without scheduling a refresh.
    /// </summary>
    private void InvalidateLocalSession(int generation, SessionCommit commit)
    {
        using (_sessionGate.EnterScope())
        {
            if (generation != _sessionGeneration)
            {
                return;
            }
            commit.ActorChanged = ClearSessionLocked();
            commit.Generation = _sessionGeneration;
            commit.Applied = true;
            commit.Invalidated = true;
        }
    }

    /// <summary>
    /// Returns null when TryCreate rejects the stored issuer and subject.
    /// </summary>
    private static ProjectSyncActorIdentity? ActorFromTokens(TokenSet tokens)
    {
        ProjectSyncActorIdentity.TryCreate(
            tokens?.ProjectSyncActorIssuer,
            tokens?.ProjectSyncActorSubject,
            out var actor);
        return actor;
    }

    private static bool MatchesActor(TokenSet tokens, ProjectSyncActorIdentity? actor)
    {
        return tokens is not null
            && actor is not null
            && tokens.ProjectSyncActorIssuer == actor.Issuer
            && tokens.ProjectSyncActorSubject == actor.Subject;
    }

    /// <summary>
    /// Two nulls are equal, while one null against a set of tokens is not; otherwise every field
    /// must match.
    /// </summary>
    private static bool SameTokens(TokenSet? first, TokenSet? second)
    {
        if (first is null || second is null)
        {
            return first is null && second is null;
        }
        return first.AccessToken == second.AccessToken
            && first.RefreshToken == second.RefreshToken
            && first.IdentityToken == second.IdentityToken
            && first.AccessTokenExpiration == second.AccessTokenExpiration
            && first.ProjectSyncActorIssuer == second.ProjectSyncActorIssuer
            && first.ProjectSyncActorSubject == second.ProjectSyncActorSubject;
    }

    /// <summary>
    /// The caller must hold _sessionGate, and the actor fields come from the argument.
    /// </summary>
    private TokenSet SnapshotTokensLocked(ProjectSyncActorIdentity? actor) => new()
    {
        AccessToken = _accessToken,
        RefreshToken = _refreshToken,
        IdentityToken = _idToken,
        AccessTokenExpiration = _accessTokenExpiration,
        ProjectSyncActorIssuer = actor?.Issuer,
        ProjectSyncActorSubject = actor?.Subject
    };

    /// <summary>
    /// Actor fields come from the argument, not from the source tokens.
    /// </summary>
    private static TokenSet CopyTokens(TokenSet tokens, ProjectSyncActorIdentity? actor) => new()
    {
        AccessToken = tokens.AccessToken,
        RefreshToken = tokens.RefreshToken,
        IdentityToken = tokens.IdentityToken,
        AccessTokenExpiration = tokens.AccessTokenExpiration,
        ProjectSyncActorIssuer = actor?.Issuer,
        ProjectSyncActorSubject = actor?.Subject
    };

    /// <summary>
    /// Only a real change bumps _actorGeneration; setting null over null reports no change.
    /// </summary>
    private bool SetActorLocked(ProjectSyncActorIdentity? actor)
    {
        if (Equals(_currentActor, actor))
        {
            return false;
        }

        _currentActor = actor;
        _actorGeneration = checked(_actorGeneration + 1);
        return true;
    }

    /// <summary>
    /// ActorIdentityChanged fires before StateChanged, and the finally ensures StateChanged still
    /// fires if an actor handler throws.
    /// </summary>
    private void RaiseStateChanged(bool actorChanged)
    {
        try
        {
            if (actorChanged)
            {
                ActorIdentityChanged?.Invoke();
            }
        }
        finally
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// The caller must hold _sessionGate. A token expiring in 5 minutes is refreshed after 4; one
    /// expiring in 30 s gives a negative delay, which becomes 10 s. Without an expiry, the old
    /// timer is disposed and none is scheduled.
    /// </summary>
    private void ScheduleAutoRefresh()
    {
        _refreshTimer?.Dispose();
        if (_accessTokenExpiration is null)
        {
            return;
        }

        var due = _accessTokenExpiration.Value - _timeProvider.GetUtcNow() - TimeSpan.FromSeconds(60);
        if (due < TimeSpan.Zero)
        {
            due = TimeSpan.FromSeconds(10);
        }
        ScheduleRefreshLocked(due, _sessionGeneration);
    }

    /// <summary>
    /// With a failure count of 0 the delay is 5 s and the count becomes 1. At a count of 3 or more,
    /// the index stays 3, so the delay is 5 minutes and the count stays 4.
    /// </summary>
    private void ScheduleRefreshRetry(int generation)
    {
        using (_sessionGate.EnterScope())
        {
            if (generation != _sessionGeneration || _localSessionCleared)
            {
                return;
            }
            var delayIndex = Math.Min(_refreshFailureCount, RefreshRetryDelays.Length - 1);
            _refreshFailureCount = delayIndex + 1;
            ScheduleRefreshLocked(RefreshRetryDelays[delayIndex], generation);
        }
    }

    /// <summary>
    /// A one-shot timer that carries the generation as state, so a firing for an old session
    /// becomes a no-op in StartRefresh.
    /// </summary>
    private void ScheduleRefreshLocked(TimeSpan due, int generation)
    {
        _refreshTimer?.Dispose();
        _refreshTimer = _timeProvider.CreateTimer(state =>
            {
                _ = RunAutoRefreshAsync((int)state!);
            },
            generation,
            due,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The timer callback has no caller to observe failures, so exceptions are swallowed; transient
    /// ones have already scheduled a retry in CompleteRefreshAsync.
    /// </summary>
    private async Task RunAutoRefreshAsync(int generation)
    {
        try
        {
            await StartRefresh(generation).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Mutable outcome shared by RefreshCoreAsync, ApplyAndSaveSessionAsync, InvalidateLocalSession
    /// and FinishCommit; Generation is updated when a new session or an invalidation moves it.
    /// </summary>
    private sealed class SessionCommit
    {
        public int Generation;
        public bool Applied;
        public bool ActorChanged;
        public bool Invalidated;

        public SessionCommit(int generation)
        {
            Generation = generation;
        }
    }
}
