/*
 * Declares the presentation API client. Starting a generation, starting an export and reading a
 * task by its Guid all return a BackgroundTaskResponse.
 */
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.Services.EditorApi;

public interface ICallaViaPresentationApiClient
{
    Task<BackgroundTaskResponse> StartGenerationAsync(StartGenerationRequest request, CancellationToken ct);
    Task<BackgroundTaskResponse> GetTaskAsync(Guid taskId, CancellationToken ct);
    Task<BackgroundTaskResponse> StartExportAsync(CreateExportRequest request, CancellationToken ct);
}
