/*
 * Wraps the licensing service's HTTP API: it validates a product key, lists and activates the
 * account's licenses, runs an activation session, and refreshes or releases a lease. Every call
 * uses a relative URI, so the injected HttpClient needs a BaseAddress. All bodies go through one
 * shared static JsonOptions. In the session flow, CreateActivationSessionAsync returns a
 * SessionId, and PollActivationSessionAsync is called with it until IsReady is true. The lease
 * string that several calls return is what RefreshAsync and ReleaseAsync later take.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Licensing;

public sealed class LicenseApiClient
{
    /// <summary>
    /// Web defaults write camelCase property names and read case-insensitively, so PascalCase
    /// records such as LicenseApiResult bind to camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;

    public LicenseApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<LicenseApiResult> ValidateKeyAsync(
        string key,
        MachineFingerprint fingerprint,
        CancellationToken cancellationToken = default)
    {
        var descriptor = MachineDescriptor.Create(fingerprint);
        // A null key throws NullReferenceException at Trim. Unlike the other calls, this body
        // nests the whole descriptor under machine and adds an offline block whose capability list
        // is always empty.
        var request = new
        {
            key = key.Trim(),
            machineFingerprint = fingerprint.Hex,
            machine = descriptor,
            offline = new
            {
                audience = "callavia-studio",
                requiredCapabilities = Array.Empty<string>()
            }
        };

        // The body is declared as object, so System.Text.Json serializes the anonymous type's
        // runtime properties.
        using var response = await httpClient.PostAsJsonAsync<object>(
                "api/v1/licenses/validate",
                request,
                JsonOptions,
                cancellationToken)
            .ConfigureAwait(false);

        // Any non-2xx status throws HttpRequestException before the body is read, so a rejection
        // sent as an error status never becomes a Valid=false result.
        response.EnsureSuccessStatusCode();
        return await ReadApiResultAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AccountLicense>> GetAccountLicensesAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // Only the first page of at most 100 licenses for the fixed product code is requested, so
        // any licenses past that are not returned.
        using var request = CreateBearerRequest(
            HttpMethod.Get,
            "api/v1/me/licenses?productCode=" + Uri.EscapeDataString("callavia-studio") + "&page=1&pageSize=100",
            accessToken);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var envelope = await response.Content
            .ReadFromJsonAsync<AccountLicensesEnvelope>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        // A JSON null body, or an envelope whose data is null, yields an empty list instead of
        // null.
        return envelope?.Data ?? [];
    }

    public async Task<LicenseApiResult> ActivateAccountLicenseAsync(
        string licenseId,
        string accessToken,
        MachineFingerprint fingerprint,
        CancellationToken cancellationToken = default)
    {
        // The license id is checked here, and CreateBearerRequest checks the access token, so both
        // throw before any request is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseId);
        var descriptor = MachineDescriptor.Create(fingerprint);
        using var request = CreateBearerRequest(
            HttpMethod.Post,
            "api/v1/licenses/" + Uri.EscapeDataString(licenseId) + "/activate-device",
            accessToken);
        request.Content = JsonContent.Create(new
        {
            machineFingerprint = fingerprint.Hex,
            hostname = descriptor.Hostname,
            platform = descriptor.Platform
        }, options: JsonOptions);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 400 is not thrown, so its body is read as a LicenseApiResult, for example Valid=false
        // with a Code. Every other non-2xx status throws.
        if (response.StatusCode is not HttpStatusCode.BadRequest)
        {
            response.EnsureSuccessStatusCode();
        }

        return await ReadApiResultAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ActivationSession> CreateActivationSessionAsync(
        MachineFingerprint fingerprint,
        CancellationToken cancellationToken = default)
    {
        var descriptor = MachineDescriptor.Create(fingerprint);
        var request = new
        {
            productCode = "callavia-studio",
            machineFingerprint = fingerprint.Hex,
            hostname = descriptor.Hostname,
            platform = descriptor.Platform
        };
        using var response = await httpClient.PostAsJsonAsync<object>(
                "api/v1/activation-sessions",
                request,
                JsonOptions,
                cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        return await response.Content
                   .ReadFromJsonAsync<ActivationSession>(JsonOptions, cancellationToken)
                   .ConfigureAwait(false)
               ?? throw new InvalidDataException("The activation service returned an empty response.");
    }

    public async Task<ActivationPollResult> PollActivationSessionAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        // This request carries no bearer token, and only the escaped session id identifies the
        // session.
        using var response = await httpClient.GetAsync(
                "api/v1/activation-sessions/" + Uri.EscapeDataString(sessionId),
                cancellationToken)
            .ConfigureAwait(false);

        // Worked cases: 202 returns (false, null) and the caller polls again; 200 with
        // {"lease":"x"} returns (true, "x").
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            return new ActivationPollResult(false, null);
        }

        // 410 and 404 are both treated as a finished session, so the caller needs a new session.
        if (response.StatusCode is HttpStatusCode.Gone or HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("Activation session expired or was already used.");
        }

        response.EnsureSuccessStatusCode();

        var value = await response.Content
            .ReadFromJsonAsync<ActivationPollResponse>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        // A JSON null body or a missing lease throws, so IsReady=true always comes with a non-null
        // Lease.
        return new ActivationPollResult(true, value?.Lease ?? throw new InvalidDataException("Activation response contains no lease."));
    }

    public async Task<LicenseApiResult> RefreshAsync(string lease, CancellationToken cancellationToken = default)
    {
        // This overload passes a null requestId, which Web defaults still serialize as
        // "requestId": null.
        return await RefreshAsync(lease, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseApiResult> RefreshAsync(
        string lease,
        string? requestId,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsJsonAsync(
                "api/v1/leases/refresh",
                new { lease, requestId },
                JsonOptions,
                cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();
        return await ReadApiResultAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Success is judged only by the status code, and no response body is read.
    /// </summary>
    public async Task ReleaseAsync(string lease, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsJsonAsync(
                "api/v1/leases/release",
                new { lease },
                JsonOptions,
                cancellationToken)
            .ConfigureAwait(false);

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Shared by the validate, activate and refresh calls. A JSON null body becomes
    /// InvalidDataException, and malformed JSON fails in the serializer.
    /// </summary>
    private static async Task<LicenseApiResult> ReadApiResultAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        return await response.Content.ReadFromJsonAsync<LicenseApiResult>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidDataException("The license service returned an empty response.");
    }

    private sealed record ActivationPollResponse(string Lease);

    private sealed record AccountLicensesEnvelope(IReadOnlyList<AccountLicense> Data);

    /// <summary>
    /// The Authorization header is set on this message only, so the HttpClient's default headers
    /// stay unchanged across calls.
    /// </summary>
    private static HttpRequestMessage CreateBearerRequest(HttpMethod method, string uri, string accessToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        return new HttpRequestMessage(method, uri)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken) }
        };
    }
}

/// <summary>
/// Lease and License are nullable, so callers must check them even when Valid is true.
/// </summary>
public sealed record LicenseApiResult(
    bool Valid,
    string Code,
    string? Lease,
    LicenseApiLicense? License = null);

public sealed record LicenseApiLicense(
    string Id,
    DateTimeOffset? ExpiresAt,
    int MachinesCount,
    int? MaxMachines);

public sealed record ActivationSession(
    string SessionId,
    Uri ActivateUrl,
    DateTimeOffset ExpiresAt);

/// <summary>
/// When produced by PollActivationSessionAsync, IsReady=false pairs with a null Lease and
/// IsReady=true with a non-null one.
/// </summary>
public sealed record ActivationPollResult(
    bool IsReady,
    string? Lease);
