/*
 * Wraps the Web API endpoints for starting AI generation, starting an export and polling a
 * background task. Each public method sends one request on the injected HttpClient and passes the
 * response to ReadTaskAsync. ReadTaskAsync requires one exact status code and a well-formed task
 * body. Starts expect 202 Accepted, polling expects 200 OK, and any other status becomes a
 * CallaViaApiException.
 */
using System.Net;
using System.Net.Http.Json;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

public sealed class CallaViaPresentationApiClient : ICallaViaPresentationApiClient
{
    private readonly HttpClient _http;

    public CallaViaPresentationApiClient(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public async Task<BackgroundTaskResponse> StartGenerationAsync(
        StartGenerationRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request without DirectGeneration is rejected here, before any network traffic.
        ArgumentNullException.ThrowIfNull(request.DirectGeneration);
        using var message = new HttpRequestMessage(HttpMethod.Post, "api/v1/ai/generate")
        {
            Content = JsonContent.Create(request, options: EditorApiJson.Options)
        };
        // Every call generates a new id, so two calls with identical requests still carry
        // different X-Ai-Request-Id values.
        message.Headers.Add("X-Ai-Request-Id", Guid.NewGuid().ToString("D"));
        using var response = await _http.SendAsync(message, ct).ConfigureAwait(false);
        return await ReadTaskAsync(response, HttpStatusCode.Accepted, ct).ConfigureAwait(false);
    }

    public async Task<BackgroundTaskResponse> GetTaskAsync(Guid taskId, CancellationToken ct)
    {
        if (taskId == Guid.Empty)
            throw new ArgumentException("Task id не может быть пустым.", nameof(taskId));
        // ResponseHeadersRead returns once the headers arrive; the body is read inside
        // ReadTaskAsync, which is awaited before the using disposes the response.
        using var response = await _http.GetAsync($"api/v1/tasks/{taskId:D}", HttpCompletionOption.ResponseHeadersRead, ct)
                                        .ConfigureAwait(false);
        return await ReadTaskAsync(response, HttpStatusCode.OK, ct).ConfigureAwait(false);
    }

    public async Task<BackgroundTaskResponse> StartExportAsync(CreateExportRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = await _http.PostAsJsonAsync("api/v1/export", request, EditorApiJson.Options, ct)
                                        .ConfigureAwait(false);
        return await ReadTaskAsync(response, HttpStatusCode.Accepted, ct).ConfigureAwait(false);
    }

    private static async Task<BackgroundTaskResponse> ReadTaskAsync(
        HttpResponseMessage response,
        HttpStatusCode expectedStatus,
        CancellationToken ct)
    {
        // Only an exact match passes, so a 200 from a start call is handled like any other
        // unexpected status.
        if (response.StatusCode != expectedStatus)
            throw await CallaViaApiException.FromResponseAsync(response, ct).ConfigureAwait(false);
        var task = await response.Content
                                 .ReadFromJsonAsync<BackgroundTaskResponse>(EditorApiJson.Options, ct)
                                 .ConfigureAwait(false);
        // A null body, an empty Id or a blank Status is rejected even when the status code is the
        // expected one.
        if (task is null || task.Id == Guid.Empty || string.IsNullOrWhiteSpace(task.Status))
            throw new CallaViaApiException(
                "CallaVia Web API вернул некорректный ответ фоновой задачи.",
                response.StatusCode,
                null,
                null);
        return task;
    }
}
