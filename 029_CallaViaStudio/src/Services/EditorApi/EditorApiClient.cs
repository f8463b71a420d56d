/*
 * Sends the studio's AI and media-library calls to the Editor API over one injected HttpClient.
 * Transport and server failures come back as EditorApiResult failures rather than exceptions,
 * while argument checks and cancellation still throw. Most public methods first ask the
 * organization provider for the organization id and return a Fail when it is missing. They then
 * hand a body to PostAsync or a path to GetAsync, and both funnel the response through ReadAsync.
 * Image variant generation also keeps a small locked table of attempts, so a retry with the same
 * organization, size, prompt and count reuses one request id and one enhanced prompt until a call
 * succeeds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

/// <summary>
/// HTTP клиент Editor API.
/// </summary>
public sealed class EditorApiClient : ITextImprovementClient, IStudyMaterialsClient,
    IImageGenerationClient, IReferenceExtractionClient, IMediaLibraryClient,
    IStockSearchClient
{
    /// <summary>
    /// Shape read from an error body only to pick up its ErrorCode; any other fields in the body
    /// are ignored.
    /// </summary>
    private sealed record EditorApiProblemDetails(string? ErrorCode);

    /// <summary>
    /// State of one image-generation attempt, shared by every retry that maps to the same key in
    /// _imageAttempts.
    /// </summary>
    private sealed class ImageGenerationAttempt
    {
        public ImageGenerationAttempt(Guid requestId, long startedAt)
        {
            RequestId = requestId;
            StartedAt = startedAt;
        }

        /// <summary>
        /// Passed as the AI request id on every retry of this attempt, so repeated calls carry the
        /// same id.
        /// </summary>
        public Guid RequestId { get; }

        /// <summary>
        /// Stopwatch timestamp, not wall-clock time; it is compared against ImageAttemptLifetime
        /// with Stopwatch.GetElapsedTime and used to pick the oldest attempt for eviction.
        /// </summary>
        public long StartedAt { get; }

        /// <summary>
        /// Prompt-enhancement task for this attempt; read and replaced only under
        /// _imageAttemptsLock, and rebuilt when it ended canceled or faulted.
        /// </summary>
        public Task<string>? PreparedPrompt { get; set; }
    }

    /// <summary>
    /// Category passed to every DiagnosticsLogger call in this class.
    /// </summary>
    private const string LogCategory = "EditorApi";

    /// <summary>Срок жизни попытки генерации. После него создаётся новая попытка с новым идентификатором запроса.</summary>
    private static readonly TimeSpan ImageAttemptLifetime = TimeSpan.FromHours(24);

    /// <summary>Фиксированный максимум памяти попыток; старейшая вытесняется.</summary>
    private const int MaximumImageAttempts = 20;

    private readonly HttpClient _http;
    private readonly IEditorOrganizationProvider _org;
    /// <summary>
    /// Guards _imageAttempts and each attempt's PreparedPrompt; it is taken only inside the
    /// synchronous helper methods, never across an await in this class.
    /// </summary>
    private readonly Lock _imageAttemptsLock = new();
    /// <summary>
    /// Live attempts keyed by request fingerprint plus variant count, so asking for 2 and for 4
    /// variants of the same prompt gives separate attempts with separate request ids; holds at most
    /// MaximumImageAttempts entries.
    /// </summary>
    private readonly Dictionary<(string Fingerprint, int Count), ImageGenerationAttempt> _imageAttempts = new();

    /// <summary>
    /// Both dependencies are required; a null one throws at construction rather than on the first
    /// request.
    /// </summary>
    public EditorApiClient(HttpClient http, IEditorOrganizationProvider org)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _org = org ?? throw new ArgumentNullException(nameof(org));
    }

    public async Task<EditorApiResult<ImproveTextResponse>> ImproveTextAsync(
        IReadOnlyList<string> segments, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // Rejects an empty list, any null segment, or a list made only of blank segments; a mix
        // such as ["", "Hello"] passes, because only an all-blank list fails.
        if (segments.Count == 0 || segments.Any(segment => segment is null) || segments.All(string.IsNullOrWhiteSpace))
            return EditorApiResult<ImproveTextResponse>.Fail("Нет текста для улучшения.", 400, "InvalidValue");

        // Text and study-material calls need a parsed, non-empty Guid, unlike the image and media
        // calls below, which send the provider's string as it is.
        Guid? organizationId = await ResolveOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<ImproveTextResponse>.Fail("Не удалось определить организацию. Войдите в аккаунт заново.", errorCode: "Unauthorized");

        // Sends the segments, their concatenation with no separator (["Hi ", "there"] also yields
        // "Hi there") and the fixed "clear" value; a fresh request id per call means nothing is
        // reused on retry.
        return await PostAsync<ImproveTextRequest, ImproveTextResponse>(
            "api/v1/ai/text/improve",
            new ImproveTextRequest(organizationId.Value, segments, "clear", string.Concat(segments)),
            ct,
            Guid.NewGuid()).ConfigureAwait(false);
    }

    public async Task<EditorApiResult<StudyMaterialsAnalysisContract>> AnalyzeStudyMaterialsAsync(
        string transcriptText, CancellationToken ct)
    {
        // Only a null, empty or whitespace-only transcript is rejected; no length limit is applied
        // here.
        if (string.IsNullOrWhiteSpace(transcriptText))
            return EditorApiResult<StudyMaterialsAnalysisContract>.Fail("Транскрипт пуст.", 400, "RequiredFieldMissing");

        Guid? organizationId = await ResolveOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<StudyMaterialsAnalysisContract>.Fail("Не удалось определить организацию. Войдите в аккаунт заново.", errorCode: "Unauthorized");

        return await PostAsync<AnalyzeStudyMaterialsRequest, StudyMaterialsAnalysisContract>(
            "api/v1/ai/study-materials/analyze",
            new AnalyzeStudyMaterialsRequest(organizationId.Value, transcriptText),
            ct,
            Guid.NewGuid()).ConfigureAwait(false);
    }

    public async Task<EditorApiResult<GenerateStudyMaterialResponse>> GenerateStudyMaterialAsync(
        StudyMaterialsAnalysisContract analysis,
        StudyMaterialApiType type,
        StudyMaterialApiDetail detail,
        CancellationToken ct)
    {
        // A null analysis throws; the type and detail values are sent without checks.
        ArgumentNullException.ThrowIfNull(analysis);
        Guid? organizationId = await ResolveOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<GenerateStudyMaterialResponse>.Fail("Не удалось определить организацию. Войдите в аккаунт заново.", errorCode: "Unauthorized");

        GenerateStudyMaterialRequest body = new(organizationId.Value, analysis, type, detail);
        return await PostAsync<GenerateStudyMaterialRequest, GenerateStudyMaterialResponse>(
            "api/v1/ai/study-materials/generate", body, ct, Guid.NewGuid()).ConfigureAwait(false);
    }

    public async Task<EditorApiResult<GenerateVariantsResponse>> GenerateVariantsAsync(
        string prompt, string size, int count, CancellationToken ct)
    {
        // Unlike ResolveOrganizationIdAsync, only null is rejected here, and the returned Fail
        // carries no status or error code.
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<GenerateVariantsResponse>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        // Повтор с теми же параметрами использует ту же попытку и тот же
        // идентификатор запроса, пока попытка не завершится успешно.
        var fingerprint = ImageGenerationRequestFingerprint.Compute(organizationId, size, prompt);
        // The count is part of the key but not of the fingerprint, which is built from
        // organization, size and prompt only.
        var key = (fingerprint, count);
        // A retry with the same key within 24 hours gets this same attempt back, including any
        // enhancement task it already started.
        var attempt = GetOrCreateImageAttempt(key);
        // Улучшение промпта выполняется один раз на попытку, а не на каждый вызов.
        var effectivePrompt = await GetImagePromptAsync(attempt, organizationId, prompt, ct)
            .WaitAsync(ct).ConfigureAwait(false);

        // WaitAsync(ct) above lets this caller stop waiting on a shared enhancement task that
        // another caller's token may have started. The attempt's RequestId, not a new Guid, goes
        // out as the AI request id, and the fingerprint also travels in the body.
        var result = await PostAsync<GenerateVariantsRequest, GenerateVariantsResponse>(
                "api/v1/ai/images/generate-variants",
                new GenerateVariantsRequest(
                    organizationId,
                    effectivePrompt,
                    fingerprint,
                    size,
                    count),
                ct,
                attempt.RequestId)
            .ConfigureAwait(false);

        // A failed call leaves the attempt in the table, so the next identical call retries with
        // the same request id and prepared prompt.
        if (!result.Success)
            return result;

        var variants = result.Value?.Variants;
        // A success with null or zero variants is turned into AiInvalidResponse and, like a
        // failure, keeps the attempt alive.
        if (variants is not { Count: > 0 })
            return EditorApiResult<GenerateVariantsResponse>.Fail(
                "CallaVia Web API вернул некорректный ответ.", null, "AiInvalidResponse");

        // The attempt is dropped only after a usable answer, so the next identical request starts
        // a new attempt with a new request id.
        CompleteImageAttempt(key, attempt);
        return result;
    }

    /// <summary>
    /// Возвращает действующую попытку для ключа или создаёт новую.
    /// </summary>
    private ImageGenerationAttempt GetOrCreateImageAttempt((string Fingerprint, int Count) key)
    {
        // Stopwatch timestamps are monotonic, so changes to the system clock do not affect the age
        // check.
        using var scope = _imageAttemptsLock.EnterScope();
        var now = Stopwatch.GetTimestamp();
        // An attempt is reused while it is younger than 24 hours; an expired one falls through and
        // is overwritten in place below.
        if (_imageAttempts.TryGetValue(key, out var existing)
            && Stopwatch.GetElapsedTime(existing.StartedAt, now) < ImageAttemptLifetime)
        {
            return existing;
        }

        // При переполнении вытесняется самая старая попытка.
        if (_imageAttempts.Count == MaximumImageAttempts && !_imageAttempts.ContainsKey(key))
        {
            // A linear scan, which stays small because there are at most 20 entries.
            var oldest = _imageAttempts.MinBy(q => q.Value.StartedAt);
            _imageAttempts.Remove(oldest.Key);
        }

        // A new attempt gets a fresh request id and no prepared prompt yet.
        var rebuilt = new ImageGenerationAttempt(Guid.NewGuid(), now);
        _imageAttempts[key] = rebuilt;
        return rebuilt;
    }

    /// <summary>Каждая попытка получает не более одного обогащённого prompt.</summary>
    private Task<string> GetImagePromptAsync(ImageGenerationAttempt attempt, string? organizationId,
        string prompt, CancellationToken ct)
    {
        // Checking and setting PreparedPrompt under the lock keeps two concurrent callers for the
        // same attempt from starting two enhancement requests.
        using var scope = _imageAttemptsLock.EnterScope();
        var existing = attempt.PreparedPrompt;
        // A running or successfully finished task is shared. One that ended canceled or faulted is
        // replaced, so a cancellation by one caller does not stick to the attempt.
        if (existing is not null && !existing.IsCanceled && !existing.IsFaulted)
            return existing;

        // The task runs with the token of the caller that first needs it. If that token cancels,
        // the task ends canceled and the next call builds a new one.
        var prepared = PrepareImagePromptAsync(organizationId, prompt, ct);
        attempt.PreparedPrompt = prepared;
        return prepared;
    }

    /// <summary>Улучшает исходный prompt на сервере или использует его без изменений.</summary>
    private async Task<string> PrepareImagePromptAsync(string? organizationId, string prompt, CancellationToken ct)
    {
        // RequestEnhancedPromptAsync reports server and network failures as results, so they fall
        // back to the original prompt instead of failing generation; only cancellation escapes.
        var improved = await RequestEnhancedPromptAsync(organizationId, prompt, ct).ConfigureAwait(false);
        var improvedPrompt = improved.Success ? improved.Value?.EnhancedPrompt : null;
        // A blank enhanced prompt counts as unavailable, the same as a failed call.
        if (improvedPrompt is not null && !string.IsNullOrWhiteSpace(improvedPrompt))
            return improvedPrompt;

        DiagnosticsLogger.Warn(LogCategory, "Image prompt enhancement unavailable; using the original prompt.");
        return prompt;
    }

    private void CompleteImageAttempt((string Fingerprint, int Count) key, ImageGenerationAttempt completed)
    {
        using var scope = _imageAttemptsLock.EnterScope();
        // Removes the entry only if it is still this exact instance; if another call meanwhile
        // evicted and re-created the key, the newer attempt stays.
        if (_imageAttempts.TryGetValue(key, out var current) && ReferenceEquals(current, completed))
            _imageAttempts.Remove(key);
    }

    public async Task<EditorApiResult<GeneratedImageResponse>> ConfirmGenerationAsync(
        string tempStorageKey, CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<GeneratedImageResponse>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        // No AI request id is passed, so PostAsync skips AiRequestHeaders.Apply for the
        // confirmation.
        return await PostAsync<ConfirmGenerationRequest, GeneratedImageResponse>(
            "api/v1/ai/images/confirm-generation",
            new ConfirmGenerationRequest(organizationId, tempStorageKey),
            ct).ConfigureAwait(false);
    }

    public async Task<EditorApiResult<EnhancePromptResponse>> EnhancePromptAsync(
        string originalPrompt, CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<EnhancePromptResponse>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        // Public path to the same request GenerateVariantsAsync uses internally, but each call
        // here is independent of image attempts.
        return await RequestEnhancedPromptAsync(organizationId, originalPrompt, ct).ConfigureAwait(false);
    }

    private Task<EditorApiResult<EnhancePromptResponse>> RequestEnhancedPromptAsync(
        string? organizationId, string originalPrompt, CancellationToken ct)
    {
        // Each enhancement call gets a new request id, and the third field of the request is
        // always null here.
        return PostAsync<EnhancePromptRequest, EnhancePromptResponse>(
            "api/v1/ai/images/enhance-prompt",
            new EnhancePromptRequest(organizationId, originalPrompt, null),
            ct,
            Guid.NewGuid());
    }

    /// <summary>
    /// Извлекает текст веб-страницы по URL через Editor API.
    /// </summary>
    public async Task<EditorApiResult<ExtractReferenceTextResponse>> ExtractUrlAsync(
        string url, CancellationToken ct)
    {
        // A null or blank URL throws; this call does no organization lookup.
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        try
        {
            // Sent straight through HttpClient rather than PostAsync, so no AI request headers are
            // added and the error body is parsed with its own shape.
            using var response = await _http.PostAsJsonAsync(
                "api/v1/ai/extract-url",
                new ExtractUrlRequest(url),
                EditorApiJson.Options,
                ct).ConfigureAwait(false);

            // Any 2xx, including 202, counts as success here, unlike in ReadAsync; a payload with
            // blank or missing text still becomes a Fail.
            if (response.IsSuccessStatusCode)
            {
                var payload = await response.Content
                    .ReadFromJsonAsync<ExtractReferenceTextResponse>(EditorApiJson.Options, ct)
                    .ConfigureAwait(false);
                return payload is not null && !string.IsNullOrWhiteSpace(payload.Text)
                    ? EditorApiResult<ExtractReferenceTextResponse>.Ok(payload)
                    : EditorApiResult<ExtractReferenceTextResponse>.Fail(
                        "Сервис вернул пустой текст страницы.");
            }

            // The body is read as text once, so it can be tried as JSON and otherwise ignored.
            var rawError = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ExtractUrlErrorResponse? details = null;
            try
            {
                // An empty or non-JSON body throws JsonException, which leaves details null and
                // falls back to the status-based message.
                details = JsonSerializer.Deserialize<ExtractUrlErrorResponse>(
                    rawError, EditorApiJson.Options);
            }
            catch (JsonException)
            {
                // Raw text body is also acceptable.
            }

            // A server message wins; otherwise a status such as 422 maps to a fixed message from
            // DescribeReferenceFailure, and unlisted statuses get a message that includes the
            // numeric code.
            var message = !string.IsNullOrWhiteSpace(details?.Message)
                ? details.Message
                : DescribeReferenceFailure(response.StatusCode);
            // Only the status is logged, not the URL or the message.
            DiagnosticsLogger.Warn(LogCategory,
                $"URL extraction {(int)response.StatusCode}");
            return EditorApiResult<ExtractReferenceTextResponse>.Fail(
                message, (int)response.StatusCode);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, so callers see it as cancellation rather than as a network
            // failure.
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception, such as a network error, is logged and returned with a generic
            // connectivity message and no status code.
            DiagnosticsLogger.Error(LogCategory, exception);
            return EditorApiResult<ExtractReferenceTextResponse>.Fail(
                "Не удалось получить страницу. Проверьте подключение к интернету.");
        }
    }

    /// <summary>Русское сообщение пользователя по статусу ответа.</summary>
    private static string DescribeReferenceFailure(HttpStatusCode status) => (int)status switch
    {
        400 => "Проверьте адрес страницы.",
        401 => "Чтобы добавить веб-страницу, войдите в аккаунт заново.",
        422 => "Эту страницу нельзя использовать как источник.",
        504 => "Страница загружалась слишком долго. Попробуйте ещё раз.",
        _ => $"Не удалось извлечь текст страницы (ошибка {(int)status})."
    };

    public async Task<EditorApiResult<EditorPagedList<MediaAssetResponse>>> ListAsync(
        int page, int pageSize, string? search, CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<EditorPagedList<MediaAssetResponse>>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        // page and pageSize are sent as given, without checks, while the organization id and
        // search text are URL-escaped. Example: a search of "cat pics" appends &search=cat%20pics,
        // and a blank search adds nothing.
        string path = $"api/v1/media?organizationId={Uri.EscapeDataString(organizationId)}" +
                      $"&page={page}&pageSize={pageSize}";
        if (!string.IsNullOrWhiteSpace(search))
            path += "&search=" + Uri.EscapeDataString(search);

        return await GetAsync<EditorPagedList<MediaAssetResponse>>(path, ct).ConfigureAwait(false);
    }

    public async Task<EditorApiResult<DownloadUrlResponse>> GetDownloadUrlAsync(
        string mediaAssetId, CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<DownloadUrlResponse>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        // The id is escaped as a path segment, so a slash in it becomes %2F and stays inside one
        // segment.
        string path = $"api/v1/media/{Uri.EscapeDataString(mediaAssetId)}/download-url" +
                      $"?organizationId={Uri.EscapeDataString(organizationId)}";
        return await GetAsync<DownloadUrlResponse>(path, ct).ConfigureAwait(false);
    }

    public async Task<EditorApiResult<bool>> DeleteAsync(string mediaAssetId, CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<bool>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        string path = $"api/v1/media/{Uri.EscapeDataString(mediaAssetId)}" +
                      $"?organizationId={Uri.EscapeDataString(organizationId)}";

        try
        {
            // A direct DeleteAsync is used because success carries no body to deserialize; any 2xx
            // returns Ok(true).
            using var response = await _http.DeleteAsync(path, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return EditorApiResult<bool>.Ok(true);

            DiagnosticsLogger.Warn(LogCategory, $"delete {(int)response.StatusCode}");
            // No error code is read from the body here; null is passed, so the description comes
            // from the status alone.
            return EditorApiResult<bool>.Fail(
                EditorApiErrors.Describe(response.StatusCode, null), (int)response.StatusCode);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(LogCategory, exception);
            return EditorApiResult<bool>.Fail(
                "Нет связи с сервисом изображений. Проверьте подключение к интернету.");
        }
    }

    /// <summary>
    /// Добавляет файл из хранилища по ключу в медиатеку организации.
    /// </summary>
    public async Task<EditorApiResult<MediaAssetResponse>> AddToLibraryAsync(
        string storageKey, string contentType, CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<MediaAssetResponse>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        // Sent without an AI request id, like the other media-library writes.
        return await PostAsync<AddToLibraryRequest, MediaAssetResponse>(
            "api/v1/media/add-to-library",
            new AddToLibraryRequest(organizationId, storageKey, contentType),
            ct).ConfigureAwait(false);
    }

    public Task<EditorApiResult<StockSearchResponse>> SearchAsync(
        string query, int count, CancellationToken ct)
    {
        // Needs no organization id; the provider is fixed to wikimedia and count is sent without
        // checks.
        return GetAsync<StockSearchResponse>(
            $"api/v1/ai/images/search?query={Uri.EscapeDataString(query)}&provider=wikimedia&count={count}", ct);
    }

    /// <summary>
    /// Импортирует найденное стоковое изображение в хранилище организации.
    /// </summary>
    public async Task<EditorApiResult<GeneratedImageResponse>> ImportAsync(
        StockImageResult stock, CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        if (organizationId is null)
            return EditorApiResult<GeneratedImageResponse>.Fail(
                "Не удалось определить организацию. Войдите в аккаунт заново.");

        // Copies every field of the stock result into the request; no AI request id is attached.
        return await PostAsync<ImportStockRequest, GeneratedImageResponse>(
            "api/v1/ai/images/import",
            new ImportStockRequest(
                organizationId, stock.Provider, stock.ExternalId, stock.Url,
                stock.Photographer, stock.Alt, stock.ExternalPageUrl,
                stock.Width, stock.Height),
            ct).ConfigureAwait(false);
    }

    private async Task<EditorApiResult<TResp>> PostAsync<TReq, TResp>(
        string path, TReq body, CancellationToken ct, Guid? aiRequestId = null)
    {
        try
        {
            // Serialization happens inside the try, so a body that cannot be serialized comes back
            // as a Fail rather than an exception.
            string requestBody = JsonSerializer.Serialize(body, EditorApiJson.Options);
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(requestBody, Encoding.UTF8, "application/json"),
            };
            // Headers are added only when a request id is given; ConfirmGenerationAsync,
            // AddToLibraryAsync and ImportAsync pass none.
            if (aiRequestId is { } requestId)
                AiRequestHeaders.Apply(request, requestId);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            return await ReadAsync<TResp>(response, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown. An HttpClient timeout also surfaces as
            // TaskCanceledException, which is an OperationCanceledException, so it propagates too
            // instead of becoming a Fail.
            throw;
        }
        catch (Exception exception)
        {
            // All other exceptions map to one fixed connectivity message, whichever endpoint was
            // called.
            DiagnosticsLogger.Error(LogCategory, exception);
            return EditorApiResult<TResp>.Fail(
                "Нет связи с сервисом изображений. Проверьте подключение к интернету.");
        }
    }

    /// <summary>
    /// Mirrors PostAsync for GET requests, with the same cancellation and error handling.
    /// </summary>
    private async Task<EditorApiResult<TResp>> GetAsync<TResp>(string path, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(path, ct).ConfigureAwait(false);
            return await ReadAsync<TResp>(response, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(LogCategory, exception);
            return EditorApiResult<TResp>.Fail(
                "Нет связи с сервисом изображений. Проверьте подключение к интернету.");
        }
    }

    private static async Task<EditorApiResult<TResp>> ReadAsync<TResp>(
        HttpResponseMessage response, CancellationToken ct)
    {
        // Non-success statuses and 202 Accepted are treated as errors.
        if (!response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Accepted)
        {
            // Logs the status with the request URI before the error body is read.
            DiagnosticsLogger.Warn(LogCategory,
                $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}");
            // The error code read from the body goes both to EditorApiErrors.Describe and into the
            // result.
            string? errorCode = await ReadErrorCodeAsync(response, ct).ConfigureAwait(false);
            return EditorApiResult<TResp>.Fail(
                EditorApiErrors.Describe(response.StatusCode, errorCode),
                (int)response.StatusCode, errorCode);
        }

        try
        {
            // Any 2xx other than 202 reaches here. An empty or malformed body throws
            // JsonException, and a literal JSON null yields a null payload; both become
            // AiInvalidResponse with no status code.
            TResp? payload = await response.Content.ReadFromJsonAsync<TResp>(
                EditorApiJson.Options, ct).ConfigureAwait(false);
            return payload is not null
                ? EditorApiResult<TResp>.Ok(payload)
                : EditorApiResult<TResp>.Fail("CallaVia Web API вернул некорректный ответ.", null, "AiInvalidResponse");
        }
        catch (JsonException exception)
        {
            DiagnosticsLogger.Error(LogCategory, exception);
            return EditorApiResult<TResp>.Fail("CallaVia Web API вернул некорректный ответ.", null, "AiInvalidResponse");
        }
    }

    private async Task<Guid?> ResolveOrganizationIdAsync(CancellationToken ct)
    {
        string? organizationId = await _org.GetOrganizationIdAsync(ct).ConfigureAwait(false);
        // Guid.TryParse returns false for null, so a missing, unparsable or Guid.Empty
        // organization id yields null, and the caller returns its Unauthorized failure.
        return Guid.TryParse(organizationId, out Guid parsed) && parsed != Guid.Empty
            ? parsed
            : null;
    }

    private static async Task<string?> ReadErrorCodeAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        try
        {
            // Only the error code is kept; an empty or non-JSON body throws JsonException and
            // yields null, so Describe receives no code.
            var problem = await response.Content.ReadFromJsonAsync<EditorApiProblemDetails>(
                EditorApiJson.Options, ct).ConfigureAwait(false);
            return problem?.ErrorCode;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
