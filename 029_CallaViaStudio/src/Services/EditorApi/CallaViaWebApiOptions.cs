using System.Net;
using System.Globalization;
using System.IO;
using System.Text.Json;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Services.EditorApi;

/// <summary>Defines a sanitized Web API failure without exposing raw response bodies or credentials.</summary>
public sealed class CallaViaApiException : Exception
{
    /// <summary>Initializes a sanitized Web API exception.</summary>
    /// <param name="message">Short operator-facing failure description.</param>
    /// <param name="statusCode">Original HTTP status when the server returned a response.</param>
    /// <param name="retryAfter">Bounded retry delay parsed from the response.</param>
    /// <param name="innerException">Transport exception, when one exists.</param>
    public CallaViaApiException(string message, HttpStatusCode? statusCode = null, TimeSpan? retryAfter = null, Exception innerException = null) : base(message, innerException)
    {
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    /// <summary>Gets the original HTTP status code, if the server returned a response.</summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>Gets the parsed Retry-After delay, never raw response content.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>Gets a value indicating whether this exact error can safely be retried as an idempotent GET failure.</summary>
    public bool IsTransientGetFailure => StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// The body is read at most once here; the caller must not have consumed the response content
    /// beforehand.
    /// </summary>
    internal static async Task<CallaViaApiException> FromResponseAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A delta-seconds header wins; only an HTTP-date header is converted, relative to the
        // current UTC clock.
        TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta;
        if (retryAfter == null && response.Headers.RetryAfter?.Date is DateTimeOffset retryDate)
        {
            TimeSpan delay = retryDate - DateTimeOffset.UtcNow;
            // A date already in the past clamps to zero rather than producing a negative delay, so
            // callers can wait on it directly.
            retryAfter = delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }
        // Prefer the bounded `detail` string of a problem+json body; an empty, oversized or
        // unreadable value falls back to the fixed status-code sentence.
        return new CallaViaApiException(await TryReadProblemDetailAsync(response, ct).ConfigureAwait(false) ?? DescribeStatus(response.StatusCode), response.StatusCode, retryAfter);
    }

    private static async Task<string> TryReadProblemDetailAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Skip bodies whose declared length exceeds the bound.
        const long MaxSafeProblemBodyBytes = 64L * 1024;
        // A missing Content-Length passes this check, so chunked bodies are still parsed; only a
        // declared length over 64 KiB is skipped.
        if (response.Content.Headers.ContentLength is > MaxSafeProblemBodyBytes)
        {
            return null;
        }
        try
        {
            await using Stream content = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(content, cancellationToken: ct).ConfigureAwait(false);
            // The root may not be an object; TryGetProperty then throws InvalidOperationException,
            // which the catches below do not handle.
            if (!document.RootElement.TryGetProperty("detail", out JsonElement detail) || detail.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            string text = detail.GetString()?.Trim();
            // A detail over 1000 characters is treated like an absent one, keeping operator
            // messages short.
            return string.IsNullOrWhiteSpace(text) || text.Length > 1000 ? null : text;
        }
        // Only transport/JSON failures fall back to the status text; cancellation propagates.
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Returns fixed operator-safe text for a known HTTP status.</summary>
    /// <param name="statusCode">HTTP status code.</param>
    /// <returns>Sanitized status text independent of response bodies.</returns>
    public static string DescribeStatus(HttpStatusCode? statusCode)
    {
        // 402 shares the generic numbered text, e.g. "вернул ошибку 402.", instead of a dedicated
        // sentence; any 5xx not listed above maps to the unavailable text, and a null status
        // yields an empty number.
        return statusCode switch
        {
            HttpStatusCode.PaymentRequired => $"CallaVia Web API вернул ошибку {(int?)statusCode}.",
            HttpStatusCode.BadRequest => "Web API отклонил параметры генерации.",
            HttpStatusCode.Unauthorized => "Сессия CallaVia истекла. Войдите в аккаунт заново.",
            HttpStatusCode.Forbidden => "Нет доступа к выбранной организации или презентации.",
            HttpStatusCode.NotFound => "Задача или презентация не найдена.",
            HttpStatusCode.UnprocessableEntity => "Web API не смог обработать параметры генерации.",
            HttpStatusCode.TooManyRequests => "Лимит запросов исчерпан. Повторите позже.",
            { } code when (int)code >= 500 => "CallaVia Web API временно недоступен.",
            _ => $"CallaVia Web API вернул ошибку {(int?)statusCode}.",
        };
    }
}

/// <summary>Defines required process configuration for the CallaVia Web API editor client.</summary>
/// <param name="BaseAddress">Normalized absolute Web API base URL.</param>
/// <param name="PollingInterval">Delay between generation job status polls.</param>
/// <param name="OverallDeadline">Maximum time to wait for one generation job.</param>
/// <param name="MaxTransientGetRetries">Maximum retries for safe idempotent status GET requests.</param>
public sealed record CallaViaWebApiOptions(Uri BaseAddress, TimeSpan PollingInterval, TimeSpan OverallDeadline, int MaxTransientGetRetries)
{
    /// <summary>Base URL environment variable for an explicit built executable production Web API.</summary>
    public const string BaseUrlEnvironmentVariable = "CALLAVIA_WEB_API_BASE_URL";

    /// <summary>Polling interval environment variable in seconds.</summary>
    public const string PollingIntervalEnvironmentVariable = "CALLAVIA_AI_POLL_INTERVAL_SECONDS";

    /// <summary>Overall generation deadline environment variable in seconds.</summary>
    public const string OverallDeadlineEnvironmentVariable = "CALLAVIA_AI_OVERALL_DEADLINE_SECONDS";

    /// <summary>Safe-GET retry environment variable.</summary>
    public const string MaxTransientRetriesEnvironmentVariable = "CALLAVIA_AI_MAX_TRANSIENT_GET_RETRIES";
    private const string BundledConfigurationFileName = "callavia.environment.json";

    /// <summary>Reads and validates the explicit process configuration without presets or fake service fallback.</summary>
    /// <param name="readEnvironment">Environment reader injection for tests.</param>
    /// <param name="readBundledBaseUrl">
    /// Bundled-config reader injection for tests. Defaults to reading <c>callavia.environment.json</c>
    /// from <see cref="AppContext.BaseDirectory"/>. It is consulted only when
    /// <see cref="BaseUrlEnvironmentVariable"/> is absent, so the environment variable remains an
    /// explicit operator override.
    /// </param>
    /// <returns>Validated immutable options.</returns>
    public static CallaViaWebApiOptions FromEnvironment(Func<string, string> readEnvironment = null, Func<string> readBundledBaseUrl = null)
    {
        // With the local sync test launch enabled the real process environment is read; otherwise
        // values come through DevelopmentEnvironment.
        readEnvironment ??= LocalSyncTestLaunch.IsEnabled ? Environment.GetEnvironmentVariable : DevelopmentEnvironment.GetVariable;
        string rawBase = readEnvironment(BaseUrlEnvironmentVariable);
        // Only null falls through to the bundled file; an empty or whitespace value is kept and
        // then fails the absolute-URL check.
        if (rawBase == null)
        {
            readBundledBaseUrl ??= ReadBundledBaseUrl;
            rawBase = readBundledBaseUrl();
        }
        // A null from the bundled reader also lands here and reports the environment variable
        // name.
        if (!Uri.TryCreate(rawBase, UriKind.Absolute, out Uri baseAddress))
        {
            throw new InvalidOperationException("Переменная окружения " + BaseUrlEnvironmentVariable + " должна содержать абсолютный URL CallaVia Web API.");
        }

        // Defaults apply when a value is unset or blank: 2 s polling, 900 s deadline, 3 retries.
        double interval = ParsePositiveDouble(readEnvironment(PollingIntervalEnvironmentVariable), 2, PollingIntervalEnvironmentVariable);
        double deadline = ParsePositiveDouble(readEnvironment(OverallDeadlineEnvironmentVariable), 900, OverallDeadlineEnvironmentVariable);
        int retries = ParseNonNegativeInt(readEnvironment(MaxTransientRetriesEnvironmentVariable), 3, MaxTransientRetriesEnvironmentVariable);

        var options = new CallaViaWebApiOptions(EnsureTrailingSlash(baseAddress), TimeSpan.FromSeconds(interval), TimeSpan.FromSeconds(deadline), retries);
        // Validation runs after normalization, so scheme, host and query rules apply to the final
        // address.
        options.Validate();
        return options;
    }

    /// <summary>Validates options before the editor client is exposed to UI code.</summary>
    /// <exception cref="InvalidOperationException">Thrown when a field violates the safe transport contract.</exception>
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(BaseAddress);
        // User info, query and fragment are rejected so credentials or parameters cannot ride
        // along in the base URL.
        if (!BaseAddress.IsAbsoluteUri || BaseAddress.Scheme is not ("http" or "https") || string.IsNullOrWhiteSpace(BaseAddress.Host) || !string.IsNullOrEmpty(BaseAddress.UserInfo) || !string.IsNullOrEmpty(BaseAddress.Query) || !string.IsNullOrEmpty(BaseAddress.Fragment))
        {
            throw new InvalidOperationException("CallaVia Web API BaseAddress должен быть безопасным абсолютным HTTP(S) URL.");
        }
        // Plain HTTP passes only for loopback hosts; every other host must use HTTPS.
        if (BaseAddress.Scheme != Uri.UriSchemeHttps && !BaseAddress.IsLoopback)
        {
            throw new InvalidOperationException("CallaVia Web API разрешает HTTP только для loopback test/dev окружения.");
        }
        if (PollingInterval <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("AI polling interval должен быть больше нуля.");
        }
        if (OverallDeadline <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("AI overall deadline должен быть больше нуля.");
        }
        if (MaxTransientGetRetries < 0)
        {
            throw new InvalidOperationException("Число transient GET retries не может быть отрицательным.");
        }
    }

    private static string ReadBundledBaseUrl()
    {
        // Expects {"callaViaWebApi":{"baseUrl":...}}. A missing file is normal and yields null;
        // read or parse failures and a wrong shape are reported as InvalidOperationException.
        string path = Path.Combine(AppContext.BaseDirectory, BundledConfigurationFileName);
        // A missing file yields null, which FromEnvironment then reports as a missing absolute
        // URL.
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            using Stream stream = File.OpenRead(path);
            using JsonDocument document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("callaViaWebApi", out JsonElement environment)
                && environment.ValueKind == JsonValueKind.Object
                && environment.TryGetProperty("baseUrl", out JsonElement url)
                && url.ValueKind == JsonValueKind.String)
            {
                return url.GetString();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InvalidOperationException("Failed to read callavia.environment.json.", exception);
        }
        // Reached when the JSON parses but lacks the expected string property.
        throw new InvalidOperationException("callavia.environment.json must contain a string callaViaWebApi.baseUrl.");
    }

    private static double ParsePositiveDouble(string raw, double defaultValue, string name)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }
        // Invariant culture keeps "2.5" parsing the same on every locale; NaN, infinities, zero
        // and negatives are rejected.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value) || value <= 0)
        {
            throw new InvalidOperationException(name + " должен быть положительным числом.");
        }
        return value;
    }

    private static int ParseNonNegativeInt(string raw, int defaultValue, string name)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }
        // NumberStyles.None allows digits only, so signs, spaces and separators fail; values
        // beyond int range fail too.
        if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < 0)
        {
            throw new InvalidOperationException(name + " должен быть неотрицательным целым числом.");
        }
        return value;
    }

    private static Uri EnsureTrailingSlash(Uri value)
    {
        // AbsoluteUri is the escaped, normalized form, so the rebuilt URI keeps the same escaping.
        if (!value.AbsoluteUri.EndsWith("/", StringComparison.Ordinal))
        {
            return new Uri(value.AbsoluteUri + "/", UriKind.Absolute);
        }
        return value;
    }
}
