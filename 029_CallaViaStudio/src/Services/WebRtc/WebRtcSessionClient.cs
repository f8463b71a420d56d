/*
 * Talks to an HTTP service that creates pairing sessions for a source, issues subscriber
 * credentials for a session, and revokes sessions. Each public call sends a relative path under
 * the base address through a shared retry helper, then passes the response to a status check that
 * turns any non-success reply into an HttpRequestException. Reply bodies are read into private
 * records and validated before the public result types are built from them. The HttpClient is
 * either supplied or built from an environment variable, and Dispose disposes whichever one is
 * held.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Auth;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Services.WebRtc;

public sealed class WebRtcSessionClient : IWebRtcSessionClient, IDisposable
{
    public const string BaseUrlEnvironmentVariable = "CALLAVIA_WEBRTC_BASE_URL";
    public static readonly Uri DefaultBaseAddress = new("https://webrtc.example/");

    /// <summary>
    /// Its length sets the number of retries: two entries allow up to three sends, waiting 250 ms
    /// after the first failure and 750 ms after the second.
    /// </summary>
    private static readonly TimeSpan[] TransientRetryDelays =
    [
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(750),
    ];

    private readonly HttpClient _http;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The public constructor passes Task.Delay here; the internal constructor accepts any delay
    /// function and clock.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;

    public WebRtcSessionClient(HttpClient? http = null)
        : this(http, Task.Delay)
    {
    }

    internal WebRtcSessionClient(
        HttpClient? http,
        Func<TimeSpan, CancellationToken, Task> delayAsync,
        TimeProvider? clock = null)
    {
        _http = http ?? CreateDefaultHttpClient();
        _delayAsync = delayAsync ?? throw new ArgumentNullException(nameof(delayAsync));
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<WebRtcPairingSession> CreateSessionAsync(
        string sourceId,
        CancellationToken cancellationToken = default)
    {
        // A sourceId that Guid.TryParse rejects throws before any request is sent.
        if (!Guid.TryParse(sourceId, out _))
        {
            throw new ArgumentException("WebRTC sourceId должен быть UUID.", nameof(sourceId));
        }

        using var response = await SendWithTransientRetryAsync(
            () => _http.PostAsync(
                $"api/v1/sources/{Uri.EscapeDataString(sourceId)}/sessions",
                null,
                cancellationToken),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<PairingResponse>(cancellationToken)
            ?? throw new InvalidDataException("WebRTC service returned an empty pairing response.");
        if (!Uri.TryCreate(payload.DeviceUrl, UriKind.Absolute, out var deviceUrl))
        {
            throw new InvalidDataException("WebRTC service returned an invalid device URL.");
        }

        return new WebRtcPairingSession(payload.SessionId, payload.ExpiresAt, deviceUrl);
    }

    public async Task<WebRtcSubscriberCredentials> GetSubscriberCredentialsAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        // Both readings are taken before sending, so the moment handed to FromRequest comes before
        // any network or retry time.
        var requestedAt = _clock.GetTimestamp();
        var requestedUtc = _clock.GetUtcNow();
        using var response = await SendWithTransientRetryAsync(
            () => _http.PostAsync(
                $"api/v1/sessions/{Uri.EscapeDataString(sessionId)}/subscriber-token",
                null,
                cancellationToken),
            cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await response.Content.ReadFromJsonAsync<SubscriberResponse>(cancellationToken)
            ?? throw new InvalidDataException("WebRTC service returned empty subscriber credentials.");
        if (!Uri.TryCreate(payload.Url, UriKind.Absolute, out var url))
        {
            throw new InvalidDataException("WebRTC service returned an invalid LiveKit URL.");
        }
        if (string.IsNullOrWhiteSpace(payload.Token))
        {
            throw new InvalidDataException("WebRTC service returned an empty LiveKit token.");
        }
        CallaVia.Studio.WebRtc.WebRtcSessionDeadline? deadline = null;
        // A missing property leaves ValueKind Undefined and the deadline null. Any value that is
        // present must be a finite, non-negative number: 300 gives a five-minute lifetime, while
        // JSON null, a string or -1 throw.
        if (payload.SessionExpiresIn.ValueKind != JsonValueKind.Undefined)
        {
            double seconds;
            // The upper bound keeps TimeSpan.FromSeconds from overflowing.
            if (payload.SessionExpiresIn.ValueKind != JsonValueKind.Number ||
                !payload.SessionExpiresIn.TryGetDouble(out seconds) ||
                !double.IsFinite(seconds) ||
                seconds < 0 ||
                seconds >= TimeSpan.MaxValue.TotalSeconds)
            {
                throw new InvalidDataException("WebRTC service returned an invalid session lifetime.");
            }
            deadline = CallaVia.Studio.WebRtc.WebRtcSessionDeadline.FromRequest(
                TimeSpan.FromSeconds(seconds),
                requestedAt,
                requestedUtc,
                _clock);
        }
        return new WebRtcSubscriberCredentials(url, payload.Token)
        {
            SessionDeadline = deadline,
        };
    }

    public async Task RevokeSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var response = await SendWithTransientRetryAsync(
            () => _http.DeleteAsync(
                $"api/v1/sessions/{Uri.EscapeDataString(sessionId)}",
                cancellationToken),
            cancellationToken);
        // A 404 counts as already revoked and returns quietly; any other failure status throws
        // from EnsureSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return;
        }
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public void Dispose() => _http.Dispose();

    private static HttpClient CreateDefaultHttpClient()
    {
        var configured = CallaVia.Studio.Core.DevelopmentEnvironment.GetVariable(
            BaseUrlEnvironmentVariable);
        // An unset or blank variable falls back to DefaultBaseAddress. A value that is not
        // absolute makes the Uri constructor throw.
        var baseAddress = string.IsNullOrWhiteSpace(configured)
            ? DefaultBaseAddress
            : new Uri(configured, UriKind.Absolute);
        // Plain http is accepted only for loopback hosts such as localhost; any other non-https
        // address throws.
        if (baseAddress.Scheme != Uri.UriSchemeHttps && !baseAddress.IsLoopback)
        {
            throw new InvalidOperationException("WebRTC API разрешает HTTP только для loopback-разработки.");
        }
        if (!baseAddress.AbsolutePath.EndsWith('/'))
        {
            baseAddress = new Uri(baseAddress.AbsoluteUri + "/");
        }
        // Requests pass through BearerRefreshingHandler, which is given the auth service and base
        // address, before reaching an inner handler that neither follows redirects nor keeps
        // cookies.
        var handler = new BearerRefreshingHandler(
            AuthManager.Service,
            baseAddress,
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        // The 20-second timeout applies to each send and surfaces as TaskCanceledException, so the
        // retry filter does not catch it.
        return new HttpClient(handler) { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(20) };
    }

    private async Task<HttpResponseMessage> SendWithTransientRetryAsync(
        Func<Task<HttpResponseMessage>> sendAsync,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The delegate runs afresh on every attempt, so each try sends a new request. An
                // error status returns here without a retry; only an HttpRequestException from the
                // send itself is caught.
                return await sendAsync().ConfigureAwait(false);
            }
            catch (HttpRequestException) when (attempt < TransientRetryDelays.Length &&
                !cancellationToken.IsCancellationRequested)
            {
                // On attempt 2 the filter fails and the exception propagates. Cancellation during
                // the wait throws from the delay.
                await _delayAsync(TransientRetryDelays[attempt], cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read as text. If it is JSON with an "error" property, that text is added to
        // the message, and a body that is not JSON is ignored.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        string? message = null;
        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("error", out var error))
            {
                message = error.GetString();
            }
        }
        catch (JsonException)
        {
        }
        // For example, 409 Conflict with {"error":"busy"} becomes "WebRTC API: 409 Conflict
        // (busy)", and the status code is kept for callers.
        throw new HttpRequestException(
            $"WebRTC API: {(int)response.StatusCode} {response.ReasonPhrase}" +
            (string.IsNullOrWhiteSpace(message) ? string.Empty : $" ({message})"),
            null,
            response.StatusCode);
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, so camelCase JSON names such as sessionId match these
    /// properties.
    /// </summary>
    private sealed record PairingResponse(
        string SessionId,
        DateTimeOffset ExpiresAt,
        string DeviceUrl);

    private sealed record SubscriberResponse(
        string Url,
        string Token,
        JsonElement SessionExpiresIn);
}
