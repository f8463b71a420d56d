/*
 * Resolves the signed-in user's Web API organization and caches the profile; it also computes a
 * SHA-256 fingerprint of image generation inputs. GetProfileCoreAsync first ensures the shared
 * session outside the lock. Under a single-slot semaphore it then posts users/sync, fetches
 * users/me and stores a copy of the profile. OnAccountStateChanged bumps a version counter and
 * clears the cache. Each lookup captures the version before waiting and rechecks it after its
 * awaits, so a profile fetched for an older account state is discarded and null is returned.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

/// <summary>
/// Определяет организационный контекст Web API по общей сессии CallaVia и кэширует
/// профиль. Подписан на смену состояния аккаунта, чтобы после входа или выхода
/// дальше не работать со старой организацией.
/// </summary>
public sealed class EditorOrganizationProvider : IEditorOrganizationProvider, IEditorUserProfileProvider
{
    private readonly HttpClient _http;
    private readonly IAccessTokenProvider _tokens;
    private readonly ICallaViaAccountService _account;
    private volatile UserProfileResponse? _cachedProfile;
    /// <summary>
    /// Incremented on every account state change and compared against a captured copy to detect
    /// that the account changed mid-lookup.
    /// </summary>
    private int _accountStateVersion;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public EditorOrganizationProvider(
        HttpClient http,
        IAccessTokenProvider tokens,
        ICallaViaAccountService account)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
        _account = account ?? throw new ArgumentNullException(nameof(account));
        _account.StateChanged += OnAccountStateChanged;
    }

    public async Task<string?> GetOrganizationIdAsync(CancellationToken ct)
    {
        var profile = await GetProfileCoreAsync(interactive: true, refresh: false, ct).ConfigureAwait(false);
        // Only the first organization is used; the result is null when there is no profile or its
        // organization list is empty.
        return profile?.Organizations.FirstOrDefault()?.Id;
    }

    internal async Task<string?> TryGetOrganizationIdAsync(CancellationToken ct)
    {
        // Passes interactive: false to EnsureSignedInAsync and otherwise follows the same cached
        // path.
        var profile = await GetProfileCoreAsync(interactive: false, refresh: false, ct).ConfigureAwait(false);
        return profile?.Organizations.FirstOrDefault()?.Id;
    }

    public async Task<IReadOnlyList<UserOrganization>> GetOrganizationsAsync(CancellationToken ct)
    {
        // refresh: true skips both cache checks, so this always calls users/sync and users/me, and
        // it yields an empty list instead of null.
        return (await GetProfileCoreAsync(interactive: true, refresh: true, ct).ConfigureAwait(false))?.Organizations
               ?? [];
    }

    private async Task<UserProfileResponse?> GetProfileCoreAsync(
        bool interactive,
        bool refresh,
        CancellationToken ct)
    {
        // Вход в общую сессию может открыть браузер или lease-сервер. Делать это внутри
        // _gate нельзя: выход и смена аккаунта через тот же gate не смогли бы
        // подтвердить состояние и успеть очистить организацию и preview-сессии.
        if (!await _account.EnsureSignedInAsync(interactive, ct).ConfigureAwait(false))
        {
            // A failed sign-in also drops any cached profile, so later fast-path reads cannot
            // return it.
            _cachedProfile = null;
            DiagnosticsLogger.Warn("EditorApi", "Общая сессия CallaVia не авторизована");
            return null;
        }

        // Captured before waiting on the gate; any state change after this point makes the later
        // comparisons fail.
        var stateVersion = Volatile.Read(ref _accountStateVersion);

        // Повторный users/sync нужен не только на первом входе, но и после refresh/state
        // reset.
        var cached = _cachedProfile;
        // Fast path without the semaphore; the field is read once into a local so the check and
        // the return see the same instance.
        if (!refresh && cached is not null) return cached;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (stateVersion != Volatile.Read(ref _accountStateVersion)) return null;
            if (!refresh && _cachedProfile is not null) return _cachedProfile;
            // Email and name come from the access token's claims; with no usable token both are
            // null, and the sync request carries nulls.
            var (email, name) = ReadIdentity(_tokens.AccessToken);

            // Учёт пользователя на входе в общую сессию. Sync идемпотентен: одна
            // попытка, дальше — fallback на users/me.
            try
            {
                using var sync = await _http.PostAsJsonAsync(
                    "api/v1/users/sync",
                    new SyncUserRequest(email, name ?? email),
                    EditorApiJson.Options,
                    ct).ConfigureAwait(false);
                if (!sync.IsSuccessStatusCode)
                    DiagnosticsLogger.Warn("EditorApi", $"users/sync {(int)sync.StatusCode}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { DiagnosticsLogger.Warn("EditorApi", "users/sync failed: " + ex.GetType().Name); }

            using var response = await _http.GetAsync("api/v1/users/me", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                DiagnosticsLogger.Warn("EditorApi", $"users/me {(int)response.StatusCode}");
                return null;
            }
            var profile = await response.Content.ReadFromJsonAsync<UserProfileResponse>(EditorApiJson.Options, ct)
                                        .ConfigureAwait(false);
            // Checked after the slow network read: a version change or a signed-out account
            // discards the fetched profile without caching it.
            if (stateVersion != Volatile.Read(ref _accountStateVersion) || !_account.IsAuthenticated)
                return null;

            // The organizations are copied into an array, so the cached record holds its own
            // collection rather than the deserialized one.
            Interlocked.Exchange(ref _cachedProfile, profile is null
                ? null
                : profile with { Organizations = profile.Organizations.ToArray() });
            // Rechecked after the store: if the handler ran between the previous check and the
            // exchange, its clear came first, so the stale profile has to be removed here.
            if (stateVersion != Volatile.Read(ref _accountStateVersion))
            {
                _cachedProfile = null;
                return null;
            }
            if (_cachedProfile is null)
                DiagnosticsLogger.Warn("EditorApi", "users/me: у пользователя нет организаций");
            return _cachedProfile;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any other failure, such as a JSON error from users/me, is logged by type name only
            // and reported as null; the finally still releases the gate.
            DiagnosticsLogger.Warn("EditorApi", "organization resolution failed: " + ex.GetType().Name);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnAccountStateChanged()
    {
        // Cleared after the version bump. Calls that captured the old version return null at
        // their next check instead of storing a stale profile.
        Interlocked.Increment(ref _accountStateVersion);
        _cachedProfile = null;
    }

    /// <summary>
    /// Reads email and name from the second dot-separated segment of the token, decoded as
    /// base64url JSON.
    /// </summary>
    private static (string? Email, string? Name) ReadIdentity(string? token)
    {
        if (string.IsNullOrEmpty(token)) return (null, null);
        var parts = token.Split('.');
        if (parts.Length < 2) return (null, null);
        var base64 = parts[1].Replace('-', '+').Replace('_', '/');
        // Restores padding: a 22-character segment gets "==" to reach 24, and a 23-character one
        // gets "="; with a remainder of 1 nothing is added and the decode below fails.
        base64 += (base64.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            _ => ""
        };
        try
        {
            // Bad base64, invalid JSON or a non-string claim value all throw and fall into the
            // catch, which returns both values as null.
            using var doc = System.Text.Json.JsonDocument.Parse(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            var email = doc.RootElement.TryGetProperty("email", out var e) ? e.GetString() : null;
            var name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null;
            return (email, name);
        }
        catch
        {
            return (null, null);
        }
    }
}

/// <summary>
/// Hashes a fixed JSON array shaped as [settings object, prompt], built by hand so the bytes depend
/// only on the three inputs and their fixed order; the result is 64 lowercase hex characters.
/// </summary>
internal static class ImageGenerationRequestFingerprint
{
    internal static string Compute(
        string organizationId,
        string size,
        string prompt)
    {
        var json = new StringBuilder();
        json.Append("[{\"mode\":\"generate\",\"organizationId\":");
        AppendJsonString(json, organizationId);
        json.Append(",\"sourceStorageKey\":\"\",\"size\":");
        AppendJsonString(json, size);
        json.Append(",\"context\":null},");
        AppendJsonString(json, prompt);
        json.Append(']');
        return Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(json.ToString())));
    }

    private static void AppendJsonString(StringBuilder json, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        json.Append('"');
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            var shortEscape = character switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ => null
            };
            if (shortEscape is not null)
            {
                json.Append(shortEscape);
            }
            else if (char.IsHighSurrogate(character) &&
                     index + 1 < value.Length &&
                     char.IsLowSurrogate(value[index + 1]))
            {
                // The pre-increment consumes the low surrogate so the loop does not visit it
                // again.
                json.Append(character).Append(value[++index]);
            }
            else if (character < ' ' || char.IsSurrogate(character))
            {
                json.Append("\\u")
                    .Append(((int)character).ToString(
                        "x4",
                        System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                json.Append(character);
            }
        }
        json.Append('"');
    }
}
