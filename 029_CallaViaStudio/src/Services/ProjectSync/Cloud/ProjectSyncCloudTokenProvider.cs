/*
 * Manages access tokens for project sync in one of two modes. In the first, an interactive browser
 * sign-in yields tokens whose refresh token is kept in an ITokenStore. In the second, a primary
 * access token, supplied together with an exchange client, is swapped for a cloud token that is
 * held only in memory. All token fields are read and written under _gate, while network and store
 * calls run outside the lock and compare snapshots taken before the call. Concurrent refreshes
 * share one in-flight task, and so do concurrent sign-ins. When the actor identity changes, a
 * session bound to another actor or generation is cleared, and an optional admission can refuse or
 * cancel any token work.
 */
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using System.Net.Http;
using System.Text.Json;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Obtains and refreshes access tokens for project sync cloud access.
/// Only a token whose issuer and subject match this install's current
/// actor is accepted. Tokens are refreshed shortly before they expire.
/// </summary>
internal sealed class ProjectSyncCloudTokenProvider : IAccessTokenProvider
{
    /// <summary>
    /// Used when no configured scopes are given; offline_access is the standard OIDC scope that
    /// asks the authority for the refresh token RefreshCoreAsync later uses.
    /// </summary>
    internal const string Scope = "project_sync.read project_sync.write offline_access";

    /// <summary>
    /// A token counts as expired this long before its real expiry, so one expiring 50 seconds from
    /// now is already unusable; exchanged tokens must also outlive this margin.
    /// </summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(60);

    private readonly OidcClient _oidc;
    private readonly ITokenStore _store;
    private readonly IProjectSyncActorIdentityProvider _actors;
    private readonly Func<DateTimeOffset> _clock;
    private readonly IPresentationWriteAdmission _admission;
    /// <summary>
    /// Held only for short synchronous sections; no await happens while it is held.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly Func<CancellationToken, Task<string>> _primaryAccessToken;
    private readonly ProjectSyncPrimaryExchangeClient _primaryExchange;
    /// <summary>
    /// Lets concurrent callers await one network refresh; it is replaced only once it has
    /// completed.
    /// </summary>
    private Task<string> _refreshInFlight;
    /// <summary>
    /// Shared the same way as _refreshInFlight, so two sign-in requests never open two browser
    /// logins at once.
    /// </summary>
    private Task<ProjectSyncCloudSignInState> _signInInFlight;
    private string _accessToken;
    private string _refreshToken;
    private DateTimeOffset? _expiresAt;
    private ProjectSyncActorIdentity _tokenActor;
    /// <summary>
    /// Set only in primary-exchange mode; when set, the token stays usable only while the actor
    /// provider still reports this generation, even if the actor itself is unchanged.
    /// </summary>
    private long? _tokenActorGeneration;
    /// <summary>
    /// True once the store has been read or in-memory state was set directly; it stops a later load
    /// from overwriting newer tokens or undoing a sign-out.
    /// </summary>
    private bool _loaded;

    internal ProjectSyncCloudTokenProvider(
        string authority,
        string clientId,
        IBrowser browser,
        ITokenStore store,
        IProjectSyncActorIdentityProvider actors,
        string configuredScopes = null,
        IPresentationWriteAdmission presentationWriteAdmission = null,
        Func<CancellationToken, Task<string>> primaryAccessTokenProvider = null,
        ProjectSyncPrimaryExchangeClient primaryTokenExchange = null,
        Func<DateTimeOffset> clock = null)
    {
        var admission = presentationWriteAdmission;
        var primaryAccessToken = primaryAccessTokenProvider;
        var primaryExchange = primaryTokenExchange;
        // Authority, client id, browser, store and actors are required; everything else may be
        // null.
        ArgumentException.ThrowIfNullOrWhiteSpace(authority);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentNullException.ThrowIfNull(browser);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _actors = actors ?? throw new ArgumentNullException(nameof(actors));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _admission = admission;
        // Primary mode needs both the token source and the exchange client, so supplying only one
        // throws and UsesPrimaryLogin implies both are present.
        if ((primaryAccessToken is null) != (primaryExchange is null))
        {
            throw new ArgumentException(
                "Primary token and exchange client must be configured together.");
        }
        _primaryAccessToken = primaryAccessToken;
        _primaryExchange = primaryExchange;

        string redirectUri;
        // The redirect URI is taken from the browser so the value sent to the authority matches
        // what the browser listens on; any other browser type is rejected.
        if (browser is LoopbackBrowser loopback)
        {
            redirectUri = loopback.RedirectUri;
        }
        else if (browser is IProjectSyncCloudBrowser exactRedirectBrowser)
        {
            redirectUri = exactRedirectBrowser.RedirectUri;
        }
        else
        {
            throw new ArgumentException(
                "Cloud sign-in browser must declare its redirect URI.",
                nameof(browser));
        }
        // Identity token signatures and a key set are required. HTTPS is waived only when the
        // authority parses as an absolute loopback URI; an unparsable authority still demands
        // HTTPS.
        _oidc = new OidcClient(new OidcClientOptions
        {
            Authority = authority.TrimEnd('/'),
            ClientId = clientId,
            RedirectUri = redirectUri,
            Scope = string.IsNullOrWhiteSpace(configuredScopes) ? Scope : configuredScopes,
            Browser = browser,
            LoadProfile = false,
            Policy = new IdentityModel.OidcClient.Policy
            {
                RequireAccessTokenHash = false,
                RequireIdentityTokenSignature = true,
                Discovery = new IdentityModel.Client.DiscoveryPolicy
                {
                    RequireKeySet = true,
                    RequireHttps = !Uri.TryCreate(
                        authority,
                        UriKind.Absolute,
                        out Uri parsedAuthority) ||
                        !parsedAuthority.IsLoopback
                }
            }
        });
        // Subscribed last, once every field the handler reads has been assigned.
        _actors.ActorIdentityChanged += OnActorIdentityChanged;
    }

    /// <summary>
    /// Never starts a refresh; it returns null instead of an expired, foreign or out-of-scope
    /// token.
    /// </summary>
    public string AccessToken
    {
        get
        {
            using (_gate.EnterScope())
            {
                return IsUsableLocked() ? _accessToken : null;
            }
        }
    }

    /// <summary>
    /// True for a refresh token owned by the current actor even when the access token has expired.
    /// In primary mode _refreshToken is always null, so this is false.
    /// </summary>
    internal bool HasSession
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _refreshToken is not null && _tokenActor == _actors.CurrentActor;
            }
        }
    }

    internal bool UsesPrimaryLogin => _primaryExchange is not null;

    public async Task<string> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The ambient scope is captured before awaiting because the shared task may have been
        // started by a caller in another scope; a token for a different actor is returned to this
        // caller as null.
        ProjectSyncActorIdentity scoped = ProjectSyncCloudActorScope.Current;
        Task<string> task;
        using (_gate.EnterScope())
        {
            if (_refreshInFlight is null || _refreshInFlight.IsCompleted)
            {
                _refreshInFlight = RefreshCoreAsync();
            }
            task = _refreshInFlight;
        }
        // WaitAsync cancels only this caller's wait. The shared refresh keeps running for the
        // other callers, since no cancellation token is passed to RefreshCoreAsync.
        string token = await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        return token is not null &&
            scoped is not null &&
            ReadActor(token) != scoped
            ? null
            : token;
    }

    public async Task<bool> TrySilentLoginAsync()
    {
        // In primary mode a usable cached token or a successful exchange counts as signed in; no
        // stored state is involved.
        if (_primaryExchange is not null)
        {
            return AccessToken is not null ||
                !string.IsNullOrEmpty(await RefreshAsync().ConfigureAwait(false));
        }
        // Stored tokens are loaded first so that a restart can resume silently. This path never
        // opens a browser.
        await EnsureLoadedAsync().ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            if (IsUsableLocked())
            {
                return true;
            }
            // Without a refresh token owned by the current actor, nothing can be refreshed
            // silently.
            if (_refreshToken is null || _tokenActor != _actors.CurrentActor)
            {
                return false;
            }
        }
        return !string.IsNullOrEmpty(await RefreshAsync().ConfigureAwait(false));
    }

    internal event EventHandler SignedIn;

    /// <summary>
    /// Only the first caller's cancellation token reaches the shared task; later callers join it
    /// and their tokens are ignored.
    /// </summary>
    internal Task<ProjectSyncCloudSignInState> SignInAsync(
        CancellationToken cancellationToken)
    {
        using (_gate.EnterScope())
        {
            if (_signInInFlight is null || _signInInFlight.IsCompleted)
            {
                _signInInFlight = SignInCoreAsync(cancellationToken);
            }
            return _signInInFlight;
        }
    }

    private async Task<ProjectSyncCloudSignInState> SignInCoreAsync(
        CancellationToken cancellationToken)
    {
        // The actor is captured before the browser opens, and the returned token must belong to
        // this same actor.
        ProjectSyncActorIdentity actor = _actors.CurrentActor;
        if (actor is null)
        {
            return ProjectSyncCloudSignInState.SignInRequired;
        }
        // In primary mode sign-in is just an exchange, and failure is reported as Unavailable
        // rather than SignInRequired.
        if (_primaryExchange is not null)
        {
            return string.IsNullOrEmpty(
                    await RefreshAsync(cancellationToken).ConfigureAwait(false))
                ? ProjectSyncCloudSignInState.Unavailable
                : ProjectSyncCloudSignInState.SignedIn;
        }
        IDisposable activity = EnterActivity(out CancellationToken activityToken);
        try
        {
            // When an admission is configured and refuses entry, no browser is opened.
            if (_admission is not null && activity is null)
            {
                return ProjectSyncCloudSignInState.SignInRequired;
            }
            // Linked so that either the caller's cancellation or the admission's token aborts the
            // login.
            using (CancellationTokenSource linked =
                CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    activityToken))
            {
                LoginResult result = await _oidc
                    .LoginAsync(new LoginRequest(), linked.Token)
                    .ConfigureAwait(false);
                if (result.IsError || string.IsNullOrEmpty(result.AccessToken))
                {
                    return ProjectSyncCloudSignInState.SignInRequired;
                }
                ProjectSyncActorIdentity tokenActor = ReadActor(result.AccessToken);
                // A valid token for someone else is discarded without being stored and is reported
                // apart from an ordinary failure.
                if (tokenActor is null || tokenActor != actor)
                {
                    return ProjectSyncCloudSignInState.IdentityMismatch;
                }
                // The actor is stored with the token so the identity
                // cannot be set without a verified token behind it.
                using (_gate.EnterScope())
                {
                    _accessToken = result.AccessToken;
                    _refreshToken = result.RefreshToken;
                    // _tokenActorGeneration is left unset, so interactive tokens are tied to the
                    // actor only and survive generation changes for that actor.
                    _expiresAt = result.AccessTokenExpiration;
                    _tokenActor = tokenActor;
                    _loaded = true;
                }
                // Saved after the lock is released; SignedIn is raised only after the save
                // completes.
                await PersistAsync().ConfigureAwait(false);
                SignedIn?.Invoke(this, EventArgs.Empty);
                return ProjectSyncCloudSignInState.SignedIn;
            }
        }
        finally
        {
            activity?.Dispose();
        }
    }

    internal async Task SignOutAsync()
    {
        using (_gate.EnterScope())
        {
            // Memory is cleared before the store, and ClearLocked marks state loaded so
            // EnsureLoadedAsync cannot restore tokens while the store clear is pending.
            ClearLocked();
        }
        await _store.ClearAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no cancellation token; only the admission's token can abort the network call.
    /// </summary>
    private async Task<string> RefreshCoreAsync()
    {
        if (_primaryExchange is not null)
        {
            return await ExchangePrimaryAsync().ConfigureAwait(false);
        }
        await EnsureLoadedAsync().ConfigureAwait(false);
        string refreshToken;
        ProjectSyncActorIdentity expected;
        using (_gate.EnterScope())
        {
            refreshToken = _refreshToken;
            expected = _tokenActor;
        }
        // Returns null, without clearing anything, when there is no refresh token or when its
        // owner is no longer the current actor.
        if (refreshToken is null ||
            expected is null ||
            expected != _actors.CurrentActor)
        {
            return null;
        }
        IDisposable activity = EnterActivity(out CancellationToken activityToken);
        try
        {
            if (_admission is not null && activity is null)
            {
                return null;
            }
            IdentityModel.OidcClient.Results.RefreshTokenResult result;
            try
            {
                result = await _oidc
                    .RefreshTokenAsync(
                        refreshToken,
                        cancellationToken: activityToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (activityToken.IsCancellationRequested)
            {
                return null;
            }
            // invalid_grant means the account cannot refresh. Shutdown or
            // authority loss is transient and cannot erase an otherwise valid
            // sign-in.
            if (result.IsError || string.IsNullOrEmpty(result.AccessToken))
            {
                if (result.Error == "invalid_grant")
                {
                    await SignOutAsync().ConfigureAwait(false);
                }
                return null;
            }
            // A refreshed token naming a different actor ends the session, both in memory and in
            // the store.
            if (ReadActor(result.AccessToken) != expected)
            {
                await SignOutAsync().ConfigureAwait(false);
                return null;
            }
            using (_gate.EnterScope())
            {
                // If a sign-out or new sign-in replaced the owner during the network call, this
                // result is dropped instead of overwriting the newer state.
                if (_tokenActor != expected)
                {
                    return null;
                }
                _accessToken = result.AccessToken;
                // Some responses omit a new refresh token, so the one just used is kept.
                _refreshToken = result.RefreshToken ?? refreshToken;
                _expiresAt = result.AccessTokenExpiration;
            }
            await PersistAsync().ConfigureAwait(false);
            return result.AccessToken;
        }
        finally
        {
            activity?.Dispose();
        }
    }

    private async Task<string> ExchangePrimaryAsync()
    {
        ProjectSyncActorIdentity expected = _actors.CurrentActor;
        if (_primaryAccessToken is null || _primaryExchange is null || expected is null)
        {
            return null;
        }
        // The generation is recorded with the actor, so that a change of either during the awaits
        // below invalidates the result.
        long generation = _actors.ActorGeneration;
        IDisposable activity = EnterActivity(out CancellationToken token);
        try
        {
            if (_admission is not null && activity is null)
            {
                return null;
            }
            // The primary token must belong to the expected actor, carry a non-blank sid and list
            // project_sync.delegate as an exact space-separated scope. For example, "openid
            // project_sync.delegate" passes but "project_sync.delegates" does not. Failing here
            // returns null without signing out.
            string primary = await _primaryAccessToken(token).ConfigureAwait(false);
            string sessionId = primary is null
                ? null
                : ReadStringClaim(primary, "sid");
            string primaryScope = primary is null
                ? null
                : ReadStringClaim(primary, "scope");
            if (primary is null ||
                ReadActor(primary) != expected ||
                string.IsNullOrWhiteSpace(sessionId) ||
                primaryScope?
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Contains(
                    "project_sync.delegate",
                    StringComparer.Ordinal) != true)
            {
                return null;
            }
            ProjectSyncExchangedToken exchanged = await _primaryExchange
                .ExchangeAsync(primary, token)
                .ConfigureAwait(false);
            string exchangedScope = exchanged is null
                ? null
                : ReadStringClaim(exchanged.AccessToken, "scope");
            // The exchanged token must match the actor and session, target the callavia-cloud
            // audience, carry both read and write, and outlive the skew. The actor must not have
            // changed meanwhile. Any failure clears the session.
            if (exchanged is null ||
                ReadActor(exchanged.AccessToken) != expected ||
                ReadStringClaim(exchanged.AccessToken, "sid") != sessionId ||
                ReadStringClaim(exchanged.AccessToken, "aud") !=
                    "callavia-cloud" ||
                exchangedScope?
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Contains(
                    "project_sync.read",
                    StringComparer.Ordinal) != true ||
                exchangedScope.Split(
                        ' ',
                        StringSplitOptions.RemoveEmptyEntries)
                    .Contains(
                        "project_sync.write",
                        StringComparer.Ordinal) != true ||
                exchanged.ExpiresAt <= _clock().Add(ExpirySkew) ||
                _actors.ActorGeneration != generation ||
                _actors.CurrentActor != expected)
            {
                await SignOutAsync().ConfigureAwait(false);
                return null;
            }
            using (_gate.EnterScope())
            {
                // Checked again under the lock, because the actor may change between the
                // validation above and this point; if it did, the token is dropped and nothing is
                // signed out.
                if (_actors.ActorGeneration != generation ||
                    _actors.CurrentActor != expected)
                {
                    return null;
                }
                _accessToken = exchanged.AccessToken;
                // This mode has no refresh token, so renewal is always a new exchange. The stored
                // generation lets IsUsableLocked and OnActorIdentityChanged reject the token after
                // any generation change.
                _refreshToken = null;
                _expiresAt = exchanged.ExpiresAt;
                _tokenActor = expected;
                _tokenActorGeneration = generation;
                // Nothing is persisted in this mode; the exchanged token lives only in memory.
                _loaded = true;
            }
            SignedIn?.Invoke(this, EventArgs.Empty);
            return exchanged.AccessToken;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception failure) when (
            failure is HttpRequestException or JsonException or
                InvalidOperationException or IOException or
                UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            activity?.Dispose();
        }
    }

    /// <summary>
    /// The store is read outside the lock and _loaded is checked again afterwards, so a sign-in or
    /// sign-out that finished during the read wins and the stored data is discarded.
    /// </summary>
    private async Task EnsureLoadedAsync()
    {
        using (_gate.EnterScope())
        {
            if (_loaded)
            {
                return;
            }
        }
        var stored = await _store.LoadAsync().ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            if (_loaded)
            {
                return;
            }
            // Marked loaded even when the stored set is unusable, so an empty or bad store is read
            // only once per process.
            _loaded = true;
            // A stored set is restored only with a refresh token and an issuer and subject that
            // form a valid identity; otherwise the user must sign in again.
            if (stored is null ||
                string.IsNullOrEmpty(stored.RefreshToken) ||
                !ProjectSyncActorIdentity.TryCreate(
                    stored.ProjectSyncActorIssuer,
                    stored.ProjectSyncActorSubject,
                    out ProjectSyncActorIdentity storedActor))
            {
                return;
            }
            _accessToken = stored.AccessToken;
            _refreshToken = stored.RefreshToken;
            _expiresAt = stored.AccessTokenExpiration;
            _tokenActor = storedActor;
        }
    }

    /// <summary>
    /// The snapshot is taken under the lock so the store receives one consistent set, and the save
    /// runs after the lock is released. The generation is not part of it.
    /// </summary>
    private async Task PersistAsync()
    {
        TokenSet snapshot;
        using (_gate.EnterScope())
        {
            snapshot = new TokenSet()
            {
                AccessToken = _accessToken,
                RefreshToken = _refreshToken,
                AccessTokenExpiration = _expiresAt,
                ProjectSyncActorIssuer = _tokenActor?.Issuer,
                ProjectSyncActorSubject = _tokenActor?.Subject
            };
        }
        await _store.SaveAsync(snapshot).ConfigureAwait(false);
    }

    /// <summary>
    /// With no admission it returns null and CancellationToken.None, and callers then proceed. With
    /// an admission, a null result means entry was refused, and the returned scope must be disposed
    /// when the work ends.
    /// </summary>
    private IDisposable EnterActivity(out CancellationToken activityToken)
    {
        if (_admission is null)
        {
            activityToken = CancellationToken.None;
            return null;
        }
        return _admission.TryEnter(out activityToken);
    }

    /// <summary>
    /// Caller must hold _gate. For example, a token expiring in 90 seconds passes, since 90 minus
    /// 60 still leaves time, but one expiring in 30 seconds fails. The ambient scope check applies
    /// only when a scope is set.
    /// </summary>
    private bool IsUsableLocked()
    {
        return _accessToken is not null &&
            _expiresAt is { } expires &&
            expires - ExpirySkew > _clock() &&
            _tokenActor is not null &&
            _tokenActor == _actors.CurrentActor &&
            (_tokenActorGeneration is not { } tokenGeneration ||
                tokenGeneration == _actors.ActorGeneration) &&
            (ProjectSyncCloudActorScope.Current is not { } scoped ||
                scoped == _tokenActor);
    }

    private void ClearLocked()
    {
        _accessToken = null;
        _refreshToken = null;
        _expiresAt = null;
        _tokenActor = null;
        _tokenActorGeneration = null;
        // Sign-out is authoritative: later hydration must not restore a
        // refresh token this process just invalidated.
        _loaded = true;
    }

    /// <summary>
    /// Decides under the lock and clears outside it. The sign-out is not awaited, so the store may
    /// still be clearing after the handler returns.
    /// </summary>
    private void OnActorIdentityChanged()
    {
        bool clear;
        using (_gate.EnterScope())
        {
            clear = _tokenActor is not null &&
                (_tokenActor != _actors.CurrentActor ||
                    (_tokenActorGeneration is { } tokenGeneration &&
                        tokenGeneration != _actors.ActorGeneration));
        }
        if (clear)
        {
            _ = SignOutAsync();
        }
    }

    /// <summary>
    /// Only decodes the payload; the signature is not checked. Base64url is turned into base64 and
    /// padded to a multiple of four, so a 10-character payload gets two '=' and a 12-character one
    /// gets none. It returns null for a token without three parts, bad base64 or JSON, non-string
    /// iss or sub, or an identity TryCreate rejects.
    /// </summary>
    internal static ProjectSyncActorIdentity ReadActor(string accessToken)
    {
        string[] parts = accessToken.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }
        try
        {
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(
                payload.Length + ((4 - payload.Length % 4) % 4),
                '=');
            using var document = JsonDocument.Parse(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            string issuer = document.RootElement.TryGetProperty(
                    "iss",
                    out JsonElement issuerElement) && issuerElement.ValueKind == JsonValueKind.String
                ? issuerElement.GetString()
                : null;
            string subject = document.RootElement.TryGetProperty(
                    "sub",
                    out JsonElement subjectElement) && subjectElement.ValueKind == JsonValueKind.String
                ? subjectElement.GetString()
                : null;
            return ProjectSyncActorIdentity.TryCreate(
                    issuer, subject, out ProjectSyncActorIdentity actor)
                ? actor
                : null;
        }
        catch (Exception failure) when (
            failure is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes the payload the same way as ReadActor. It returns only string-valued claims; other
    /// kinds yield null, except a one-element aud array.
    /// </summary>
    private static string ReadStringClaim(string token, string name)
    {
        string[] parts = token.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }
        try
        {
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(
                payload.Length + ((4 - payload.Length % 4) % 4),
                '=');
            using var document = JsonDocument.Parse(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            // An aud array is accepted only with exactly one string element. Several audiences
            // yield null and fail the callavia-cloud comparison.
            return document.RootElement.TryGetProperty(
                    name,
                    out JsonElement value)
                ? value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : name == "aud" &&
                        value.ValueKind == JsonValueKind.Array &&
                        value.GetArrayLength() == 1 &&
                        value[0].ValueKind == JsonValueKind.String
                        ? value[0].GetString()
                        : null
                : null;
        }
        catch (Exception failure) when (
            failure is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
