/*
 * Runs the whole AI deck workflow against the Web API under one overall deadline: it resolves the
 * organization, starts a generation job and polls it, starts a VLSP export of the resulting
 * presentation and polls that, then downloads the file. The request is checked locally before any
 * network call. A shared polling loop retries brief read failures, stops on the terminal statuses
 * "Completed" or "Failed", and rejects any status it does not expect. Progress is reported as
 * steps out of 9: generation covers 0–5, export 5–8 and the download 8. Cancellation by the caller
 * stays an OperationCanceledException, while expiry of the deadline is rethrown as
 * AiGenerationDeadlineException.
 */
using System.Text.Json;
using CallaVia.Studio.Ai.Documents;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.AiSlideGeneration;

/// <summary>
/// Creates an AI presentation through the authenticated CallaVia Web API. This service invokes
/// the generation and export endpoints and materialises the returned temporary VLSP.
/// </summary>
public sealed class AiDeckGenerationService
{
    /// <summary>
    /// Non-terminal generation statuses that keep polling going. "Completed" and "Failed" are left
    /// out on purpose because the loop handles them before checking this set. Matching is ordinal,
    /// so a status that differs only in case counts as unknown.
    /// </summary>
    private static readonly HashSet<string> GenerationStatuses = new(StringComparer.Ordinal)
    {
        "Pending",
        "GeneratingOutline",
        "GeneratingSlides",
        "SearchingImages",
        "InsertingSlides"
    };

    /// <summary>
    /// Non-terminal export statuses, following the same rules as the generation set. The export
    /// stage polls against this set instead.
    /// </summary>
    private static readonly HashSet<string> ExportStatuses = new(StringComparer.Ordinal)
    {
        "Pending",
        "CollectingData",
        "DownloadingResources",
        "BuildingArchive",
        "UploadingToCloud"
    };

    /// <summary>
    /// The dependencies are assigned once in the constructor and are not changed afterwards.
    /// </summary>
    private readonly DocumentTextExtractor _extractor;
    private readonly ICallaViaPresentationApiClient _api;
    private readonly IPresentationDownloadClient _download;
    private readonly IEditorOrganizationProvider _organization;
    private readonly CallaViaWebApiOptions _options;

    /// <summary>Creates a service using explicit dependencies and validates the options.</summary>
    public AiDeckGenerationService(
        DocumentTextExtractor extractor,
        ICallaViaPresentationApiClient api,
        IPresentationDownloadClient download,
        IEditorOrganizationProvider organization,
        CallaViaWebApiOptions options)
    {
        // Each dependency is null-checked before the options are validated, so a missing options
        // object fails with ArgumentNullException and not inside Validate.
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _download = download ?? throw new ArgumentNullException(nameof(download));
        _organization = organization ?? throw new ArgumentNullException(nameof(organization));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Validation runs at construction, so a bad configuration fails when the service is
        // created, not part-way through a generation.
        _options.Validate();
    }

    /// <summary>Extracts reference text from a user-selected local document.</summary>
    public async Task<ExtractedDocument> ExtractTextAsync(string filePath, CancellationToken ct)
    {
        // A null, empty or whitespace path is rejected before any file access is tried.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        await using var stream = File.OpenRead(filePath);
        // Only the file name, not the full path, is passed to the extractor. The stream is
        // disposed after extraction completes or fails.
        return await _extractor.ExtractAsync(stream, Path.GetFileName(filePath), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts a Web API generation job, waits for a terminal state, exports it as VLSP, and returns
    /// a CallaVia-owned temporary file. Callers own the returned file and must dispose it.
    /// </summary>
    public async Task<DownloadedPresentationFile> GenerateAsync(
        AiPresentationGenerationRequest request,
        IProgress<AiGenerationProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Local validation comes before any network call, so an unsupported theme or speaker setup
        // never starts a server job.
        ValidateRequest(request);
        // The deadline timer starts here, so OverallDeadline covers organization lookup, both
        // polling loops and the download together.
        using var deadlineCts = new CancellationTokenSource(_options.OverallDeadline);
        // Every call below gets the linked token, so either caller cancellation or deadline expiry
        // stops whichever step is running.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, deadlineCts.Token);

        try
        {
            var organizationId = await ResolveOrganizationIdAsync(linkedCts.Token).ConfigureAwait(false);
            var body = MapGenerationRequest(request, organizationId);
            // Step 0 of 9 is reported before the start request, so the caller sees progress even
            // while the job is being created.
            progress?.Report(ProgressFor("Pending", isExport: false));

            var generation = await _api.StartGenerationAsync(body, linkedCts.Token).ConfigureAwait(false);
            var completedGeneration = await PollTaskAsync(
                generation.Id,
                GenerationStatuses,
                isExport: false,
                progress,
                linkedCts.Token).ConfigureAwait(false);
            // A completed generation with a missing or empty presentationId cannot be exported, so
            // it is treated as a protocol error and not a task failure.
            if (completedGeneration.PresentationId is not { } presentationId || presentationId == Guid.Empty)
                throw new AiGenerationProtocolException("Завершённая задача генерации не вернула presentationId.");

            // Export begins at step 5, the same step a completed generation reports, so the
            // progress value does not move back between stages.
            progress?.Report(ProgressFor("Pending", isExport: true));
            var export = await _api.StartExportAsync(
                new CreateExportRequest(presentationId, organizationId, false, ExportFormat.Vlsp),
                linkedCts.Token).ConfigureAwait(false);
            var completedExport = await PollTaskAsync(
                export.Id,
                ExportStatuses,
                isExport: true,
                progress,
                linkedCts.Token).ConfigureAwait(false);
            // Throws AiGenerationProtocolException if the completed export does not carry an
            // absolute download URL.
            var downloadUri = GetDownloadUri(completedExport);
            progress?.Report(new AiGenerationProgress("Downloading", "Скачиваем презентацию…", 8, 9));
            return await _download.DownloadAsync(downloadUri, linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && deadlineCts.IsCancellationRequested)
        {
            // This is reached only when the deadline fired and the caller's token did not; caller
            // cancellation passes through as OperationCanceledException. For example, an
            // OverallDeadline of 15 minutes produces the value "15" in the message.
            throw new AiGenerationDeadlineException(
                $"Генерация не завершилась за {_options.OverallDeadline.TotalMinutes:N0} мин.");
        }
    }

    private async Task<Guid> ResolveOrganizationIdAsync(CancellationToken ct)
    {
        // The provider returns a string, which must parse as a Guid.
        var rawOrganizationId = await _organization
            .GetOrganizationIdAsync(ct)
            .ConfigureAwait(false);
        // A string that does not parse and the empty Guid are both rejected, so the server never
        // receives a blank organization.
        if (!Guid.TryParse(rawOrganizationId, out var organizationId) || organizationId == Guid.Empty)
            throw new AiGenerationProtocolException("Не выбрана доступная организация CallaVia.");

        return organizationId;
    }

    private static StartGenerationRequest MapGenerationRequest(
        AiPresentationGenerationRequest request,
        Guid organizationId)
    {
        // The arguments are positional, so their order must match the DirectGenerationRequest
        // constructor. Swapping two arguments of the same type would still compile but would send
        // wrong values.
        return new StartGenerationRequest(
            new DirectGenerationRequest(
                request.Topic,
                request.SlideCount,
                request.Language,
                request.Style,
                organizationId,
                request.ReferenceText,
                request.GenerateImages,
                request.ReferenceTables,
                request.Mode,
                request.SpeakerZone,
                request.ThemeId,
                request.Verbosity,
                request.PresentationName,
                request.HideSpeakerTextBackdrop,
                request.GeneratePrompterText));
    }

    /// <summary>Rejects local catalog values that differ from the public Web API contract.</summary>
    private static void ValidateRequest(AiPresentationGenerationRequest request)
    {
        // The theme id must match one catalog entry exactly, with ordinal case-sensitive
        // comparison; null is never supported.
        if (!WebEditorAiThemeCatalog.IsSupported(request.ThemeId))
            throw new AiGenerationProtocolException(
                "Выбранная тема не поддерживается фоновой AI-генерацией.");
        // Rejects numeric enum values that have no named member, for example a cast from an
        // out-of-range integer.
        if (!Enum.IsDefined(request.Mode))
            throw new AiGenerationProtocolException("Выбран неподдерживаемый режим презентации.");
        // Slideshow mode must carry no speaker settings at all. Any other defined mode must supply
        // a speaker zone.
        if (request.Mode == LayoutMode.Slideshow)
        {
            if (request.SpeakerZone is not null || request.HideSpeakerTextBackdrop)
                throw new AiGenerationProtocolException(
                    "Настройки зоны спикера недопустимы в режиме Slideshow.");
            return;
        }

        var speakerZone = request.SpeakerZone
            ?? throw new AiGenerationProtocolException("Для режима Speaker необходимо выбрать зону спикера.");
        if (!Enum.IsDefined(speakerZone.Position))
            throw new AiGenerationProtocolException(
                "Поддерживается только левая или правая зона спикера.");
        // The width is a fraction, not a percent: 0.4 and 0.7 are accepted, while 0.39, 0.71, NaN
        // and infinity are rejected. The "is < 0.4 or > 0.7" pattern alone would let NaN through,
        // which is why IsFinite is checked first.
        if (!double.IsFinite(speakerZone.WidthPct)
            || speakerZone.WidthPct is < 0.4 or > 0.7)
            throw new AiGenerationProtocolException(
                "Ширина зоны спикера должна быть от 40% до 70%.");
    }

    /// <summary>
    /// Polls one background task until it reaches "Completed" and returns it. Throws on "Failed",
    /// on a status outside intermediateStatuses, or when transient read failures exceed the retry
    /// limit. isExport only selects the progress wording and the stage reported in exceptions.
    /// </summary>
    private async Task<BackgroundTaskResponse> PollTaskAsync(
        Guid taskId,
        HashSet<string> intermediateStatuses,
        bool isExport,
        IProgress<AiGenerationProgress>? progress,
        CancellationToken ct)
    {
        // An empty id would poll a task that does not exist, so it fails at once as a protocol
        // error.
        if (taskId == Guid.Empty)
            throw new AiGenerationProtocolException("CallaVia Web API вернул пустой id фоновой задачи.");

        // Counts only back-to-back failures. With MaxTransientGetRetries = 3, three failures in a
        // row are retried and a fourth is rethrown to the caller.
        var consecutiveTransientFailures = 0;
        while (true)
        {
            // Checked at the top of every pass so a cancelled token stops the loop even after a
            // retry path ends in continue.
            ct.ThrowIfCancellationRequested();
            BackgroundTaskResponse task;
            try
            {
                task = await _api.GetTaskAsync(taskId, ct).ConfigureAwait(false);
                // One successful read resets the count, so failures spread across a long job never
                // add up to the limit.
                consecutiveTransientFailures = 0;
            }
            catch (CallaViaApiException ex)
                when (ex.IsTransientGetFailure
                      && consecutiveTransientFailures < _options.MaxTransientGetRetries)
            {
                // Waits for the server's RetryAfter value when it is positive; otherwise it falls
                // back to the polling interval.
                consecutiveTransientFailures++;
                await DelayAsync(NormalizeRetryDelay(ex.RetryAfter), ct).ConfigureAwait(false);
                continue;
            }
            catch (HttpRequestException)
                when (consecutiveTransientFailures < _options.MaxTransientGetRetries)
            {
                // Network-level failures have no server hint, so they wait one normal polling
                // interval before retrying.
                consecutiveTransientFailures++;
                await DelayAsync(_options.PollingInterval, ct).ConfigureAwait(false);
                continue;
            }

            // Completed is checked before the intermediate set, so the final progress step (5 for
            // generation, 8 for export) is reported exactly once before the task is returned.
            if (task.Status == "Completed")
            {
                progress?.Report(ProgressFor(task.Status, isExport));
                return task;
            }

            if (task.Status == "Failed")
                throw new AiBackgroundTaskFailedException(
                    task.Id,
                    isExport ? AiBackgroundTaskStage.Export : AiBackgroundTaskStage.Generation);

            // An unexpected status is not retried; it fails the whole workflow with the raw status
            // attached.
            if (!intermediateStatuses.Contains(task.Status))
                throw new AiUnknownTaskStatusException(
                    task.Id,
                    isExport ? AiBackgroundTaskStage.Export : AiBackgroundTaskStage.Generation,
                    task.Status);

            // For example, "SearchingImages" during generation reports step 3 of 9 before the next
            // wait.
            progress?.Report(ProgressFor(task.Status, isExport));
            await DelayAsync(_options.PollingInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A cancelled token ends the delay with TaskCanceledException, which is an
    /// OperationCanceledException, so deadline expiry during a wait is caught and converted in
    /// GenerateAsync.
    /// </summary>
    private Task DelayAsync(TimeSpan delay, CancellationToken ct)
        => Task.Delay(delay, ct);

    /// <summary>Converts a server-provided retry value into one bounded polling delay.</summary>
    private TimeSpan NormalizeRetryDelay(TimeSpan? retryAfter)
        => retryAfter is { } delay && delay > TimeSpan.Zero
            ? delay
            : _options.PollingInterval;

    /// <summary>Obtains the completed export download URL.</summary>
    private static Uri GetDownloadUri(BackgroundTaskResponse completedExport)
    {
        // Output must be a JSON object whose downloadUrl is a string that forms an absolute URI. A
        // relative URL or a non-string value falls through to the protocol exception.
        if (completedExport.Output is { ValueKind: JsonValueKind.Object } output
            && TryGetPropertyIgnoreCase(output, "downloadUrl", out var downloadUrl)
            && downloadUrl.ValueKind == JsonValueKind.String
            && Uri.TryCreate(downloadUrl.GetString(), UriKind.Absolute, out var uri))
        {
            return uri;
        }

        throw new AiGenerationProtocolException("Завершённая задача экспорта не вернула output.downloadUrl.");
    }

    private static bool TryGetPropertyIgnoreCase(
        JsonElement value,
        string name,
        out JsonElement property)
    {
        // Property names are compared with ordinal case-insensitive matching, and the first match
        // in document order wins, so "DownloadUrl" and "downloadurl" are both accepted.
        foreach (var candidate in value.EnumerateObject())
        {
            if (!string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;

            property = candidate.Value;
            return true;
        }

        property = default;
        return false;
    }

    /// <summary>
    /// Maps a status to a message and a step out of 9. Generation uses steps 0–5 and export uses
    /// steps 5–8, so both stages share one progress bar.
    /// </summary>
    private static AiGenerationProgress ProgressFor(string status, bool isExport)
    {
        if (isExport)
        {
            // CollectingData shares step 5 with Pending, and UploadingToCloud shares step 7 with
            // BuildingArchive, so the bar does not move between those states.
            return status switch
            {
                "Pending" => new AiGenerationProgress(
                    status,
                    "Экспорт поставлен в очередь…",
                    5,
                    9),
                "CollectingData" => new AiGenerationProgress(
                    status,
                    "Загружаем презентацию…",
                    5,
                    9),
                "DownloadingResources" => new AiGenerationProgress(
                    status,
                    "Загружаем ресурсы…",
                    6,
                    9),
                "BuildingArchive" => new AiGenerationProgress(
                    status,
                    "Собираем презентацию…",
                    7,
                    9),
                "UploadingToCloud" => new AiGenerationProgress(
                    status,
                    "Загружаем в облако…",
                    7,
                    9),
                "Completed" => new AiGenerationProgress(
                    status,
                    "Экспорт готов.",
                    8,
                    9),
                _ => new AiGenerationProgress(
                    status,
                    "Экспортируем презентацию…",
                    5,
                    9)
            };
        }

        return status switch
        {
            "Pending" => new AiGenerationProgress(
                status,
                "Генерация поставлена в очередь…",
                0,
                9),
            "GeneratingOutline" => new AiGenerationProgress(
                status,
                "Составляем план…",
                1,
                9),
            "GeneratingSlides" => new AiGenerationProgress(
                status,
                "Создаём слайды…",
                2,
                9),
            "SearchingImages" => new AiGenerationProgress(
                status,
                "Подбираем изображения…",
                3,
                9),
            "InsertingSlides" => new AiGenerationProgress(
                status,
                "Сохраняем презентацию…",
                4,
                9),
            "Completed" => new AiGenerationProgress(
                status,
                "Презентация создана.",
                5,
                9),
            _ => new AiGenerationProgress(
                status,
                "Генерируем презентацию…",
                0,
                9)
        };
    }
}

/// <summary>The Web API reported a failed generation or export job.</summary>
public sealed class AiBackgroundTaskFailedException(Guid taskId, AiBackgroundTaskStage stage)
    : Exception(stage == AiBackgroundTaskStage.Export
        ? $"CallaVia Web API не смог подготовить файл презентации. Код задачи: {taskId}."
        : $"CallaVia Web API не смог сгенерировать презентацию. Код задачи: {taskId}.")
{
    /// <summary>Server-side background task identifier safe to show to the user.</summary>
    public Guid TaskId { get; } = taskId;

    /// <summary>Failed background task stage.</summary>
    public AiBackgroundTaskStage Stage { get; } = stage;
}

/// <summary>The Web API returned a response outside the explicitly consumed protocol.</summary>
public sealed class AiUnknownTaskStatusException(Guid taskId, AiBackgroundTaskStage stage, string status)
    : Exception($"CallaVia Web API вернул неизвестный статус задачи: {status}.")
{
    /// <summary>Server-side background task identifier safe to show to the user.</summary>
    public Guid TaskId { get; } = taskId;

    /// <summary>Background task stage that produced the unexpected response.</summary>
    public AiBackgroundTaskStage Stage { get; } = stage;

    /// <summary>Status value returned by the server without local interpretation or retry.</summary>
    public string Status { get; } = status;
}

/// <summary>Critical AI generation/export/download protocol information is missing or invalid.</summary>
public sealed class AiGenerationProtocolException(string message) : Exception(message)
{
}

/// <summary>The bounded AI generation workflow did not finish within its overall deadline.</summary>
public sealed class AiGenerationDeadlineException : TimeoutException
{
    public AiGenerationDeadlineException(string message) : base(message)
    {
    }
}
